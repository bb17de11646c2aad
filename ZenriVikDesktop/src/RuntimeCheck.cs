using System;
using System.IO;
using Microsoft.Web.WebView2.Core;

namespace ZenriVik.Desktop
{
    /// <summary>
    /// What MainWindow needs to know before it builds a WebView2 environment.
    /// </summary>
    internal static class RuntimeCheck
    {
        /// <summary>
        /// The installed WebView2 runtime's version, or null when there is none.
        /// </summary>
        public static string BrowserVersion()
        {
            try
            {
                string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                return string.IsNullOrEmpty(version) ? null : version;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The browser's user-data folder, beside window.txt under the local application data's
        /// ZenriVik folder (the temp folder when that path is empty).
        /// </summary>
        public static string UserDataFolder()
        {
            string basePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(basePath)) basePath = Path.GetTempPath();
            return Path.Combine(basePath, "ZenriVik", "WebView2");
        }
    }
}
