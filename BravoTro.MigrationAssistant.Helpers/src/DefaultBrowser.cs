using System;
using System.Diagnostics;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Opens a web page in the user's default browser.
    /// </summary>
    public static class DefaultBrowser
    {
        /// <summary>
        /// The shell opens the address with the browser registered for it. A failure is logged.
        /// </summary>
        public static void OpenURL(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Unable to open '{0}' in the default browser", url), ex, TraceEventType.Error, 7575757);
            }
        }
    }
}
