namespace Jellyfish_Connect
{
    /// <summary>
    /// One server address as seen from this PC: the local adapter that reaches it and how.
    /// </summary>
    public class h<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11>
    {
        public h(T1 ipv6, T2 name, T3 @interface, T4 type, T5 mtu, T6 mac, T7 ipServer, T8 ip, T9 dhcp, T10 isRemote, T11 isUsed)
        {
            this.ipv6 = ipv6;
            this.name = name;
            this.@interface = @interface;
            this.type = type;
            this.mtu = mtu;
            this.mac = mac;
            this.ipServer = ipServer;
            this.ip = ip;
            this.dhcp = dhcp;
            this.isRemote = isRemote;
            this.isUsed = isUsed;
        }

        public T1 ipv6 { get; }
        public T2 name { get; }
        public T3 @interface { get; }
        public T4 type { get; }
        public T5 mtu { get; }
        public T6 mac { get; }
        public T7 ipServer { get; }
        public T8 ip { get; }
        public T9 dhcp { get; }
        public T10 isRemote { get; }
        public T11 isUsed { get; }
    }
}
