using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PririNix
{
    /// <summary>
    /// Starts a window's WebView2 control.
    /// </summary>
    internal static class WebViewBootstrap
    {
        /// <summary>
        /// Each window gets a user-data folder of its own under the program's data folder, so the
        /// browser never writes next to the executable and two windows never share a profile.
        /// False on any failure (no runtime, no access to the folder); the window then closes.
        /// </summary>
        public static async Task<bool> InitAsync(WebView2 web, string name)
        {
            try
            {
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririNix", "WebView2", name);
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await web.EnsureCoreWebView2Async(environment);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
