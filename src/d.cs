namespace Jellyfish_Connect
{
    /// <summary>
    /// One value for the page, serialised as {"data": value}.
    /// </summary>
    public class d<T>
    {
        public d(T data)
        {
            this.data = data;
        }

        public T data { get; }
    }
}
