/*
 * Pushes notifications and errors into the hosted page by building window.showNotification or
 * window.showError calls and running them on AppData's WebView2, which must already be assigned.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace Jellyfish_Connect
{
    class Alert
    {
        public static async Task showCodeAsync (String code)
        {
            string scriptString = "window.showNotification('" + JsonConvert.SerializeObject(new
            {
                code = code
            }) + "')";

            await AppData.Instance.webView.ExecuteScriptAsync(scriptString);
        }

        public static async Task showMessageAsync (String message)
        {
            // JsonConvert.ToString wraps the serialized object as a single-quoted, escaped
            // JavaScript string, so the page receives the JSON text as one argument.
            string scriptString = "window.showNotification(" + JsonConvert.ToString(JsonConvert.SerializeObject(new
            {
                message = message
            }), '\'') + ")";

            await AppData.Instance.webView.ExecuteScriptAsync(scriptString);
        }


        public static async Task showErrorAsync(String error)
        {
            String scriptString = "window.showError(" + JsonConvert.ToString(error, '\'') + ")";

            await AppData.Instance.webView.ExecuteScriptAsync(scriptString);
        }
    }
}
