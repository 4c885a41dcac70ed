using System.Threading.Tasks;

namespace Jellyfish_Connect
{
    /// <summary>
    /// Starts the page's session after each navigation: app info, adapters, the auto-mounts when
    /// they are on, then the loader is hidden.
    /// </summary>
    class StartUp
    {
        public static async Task run()
        {
            await AppData.syncFrontEnd();
            await NetworkInterfaces.syncFrontEnd();
            if (AppData.startupWithAutomount)
            {
                await Shares.mountAutoMounts();
            }
            await AppLoader.hide();
        }
    }
}
