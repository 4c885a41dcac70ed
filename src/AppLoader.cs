/*
 * Drives the page's app loader through AppData's WebView2: hide calls window.hideAppLoader with an
 * empty string, and showCode hands a JSON object holding the code to window.showAppLoader.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Jellyfish_Connect
{
    class AppLoader
    {
        public static async Task hide()
        {
            await AppData.Instance.webView.ExecuteScriptAsync("window.hideAppLoader('')");
        }

        public static async Task showCode(string code)
        {
            string scriptString = "window.showAppLoader('" + JsonConvert.SerializeObject(new
            {
                code = code
            }) + "')";

            await AppData.Instance.webView.ExecuteScriptAsync(scriptString);
        }

    }
}
