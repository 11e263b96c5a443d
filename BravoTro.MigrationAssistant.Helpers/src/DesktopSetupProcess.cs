using System;
using System.Configuration;
using System.Diagnostics;
using System.Text;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Runs Office 365 Desktop Setup, which brings Outlook up to what Office 365 needs. Nothing in
    /// the code names where that program is, so its path is read from the setting
    /// "DesktopSetupPath".
    /// </summary>
    public static class DesktopSetupProcess
    {
        /// <summary>
        /// Starts the program with args and waits until the user closes it. Returns false, with
        /// the cause added to problemResults, when it could not be started.
        /// </summary>
        public static bool start(string args, ref StringBuilder problemResults)
        {
            string path = ConfigurationManager.AppSettings["DesktopSetupPath"];
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = true }))
                {
                    process.WaitForExit();
                }
                return true;
            }
            catch (Exception ex)
            {
                problemResults.AppendLine(String.Format("Desktop Setup '{0}' could not be run: {1}", path, ex.Message));
                ClientAppLogging.Log(problemResults.ToString(), ex, TraceEventType.Error, 7575757);
                return false;
            }
        }
    }
}
