using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace NORBEZA.Omega.Managers
{
    /// <summary>
    /// Checks for the WebView2 runtime and tells the user when it is missing.
    /// </summary>
    public static class WebView2LoaderBootstrap
    {
        public static bool EnsureRuntimeInstalled(string languageCode)
        {
            try
            {
                if (!string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()))
                    return true;
            }
            catch (Exception ex) when (IsRuntimeMissingException(ex))
            {
            }

            string message = string.Equals(languageCode, "PT", StringComparison.OrdinalIgnoreCase)
                ? "O Microsoft Edge WebView2 Runtime não está instalado. Instale-o e abra o launcher novamente."
                : "The Microsoft Edge WebView2 Runtime is not installed. Install it and start the launcher again.";
            MessageBox.Show(message, "Game Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }

        /// <summary>
        /// The browser profile folder, next to the exe as WebView2 names it by default.
        /// </summary>
        public static string GetUserDataFolder()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NorbeRen.exe.WebView2");
        }

        public static bool IsRuntimeMissingException(Exception ex)
        {
            for (var current = ex; current != null; current = current.InnerException)
            {
                if (current is WebView2RuntimeNotFoundException)
                    return true;
            }

            return false;
        }
    }
}
