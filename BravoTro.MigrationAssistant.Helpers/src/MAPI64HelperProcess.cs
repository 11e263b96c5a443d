using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Starts, finds and stops the 64-bit MAPI helper program (O365SetupMapiHelper.exe), which is
    /// installed next to the assistant's own program.
    /// </summary>
    public static class MAPI64HelperProcess
    {
        private static string helperProcessName = "O365SetupMapiHelper";

        private static string HelperPath
        {
            get { return Path.Combine(Path.GetDirectoryName(ProcessHelper.ApplicationLocation), helperProcessName + ".exe"); }
        }

        public static bool isMAPI64HelperRunning()
        {
            return Process.GetProcessesByName(helperProcessName).Length > 0;
        }

        /// <summary>
        /// Ends every running helper process.
        /// </summary>
        public static void stopMAPI64Helper()
        {
            OutlookProcess.closeProcess(helperProcessName, true);
        }

        /// <summary>
        /// Starts the helper unless it is running. Returns false, with the cause added to log,
        /// when it could not be started.
        /// </summary>
        public static bool startMAPI64Helper(string args, ref StringBuilder log)
        {
            if (isMAPI64HelperRunning())
            {
                log.AppendLine("MAPI64Helper is running");
                return true;
            }
            try
            {
                log.AppendLine(String.Format("Starting {0}", HelperPath));
                Process.Start(new ProcessStartInfo(HelperPath, args) { UseShellExecute = false }).Dispose();
                return true;
            }
            catch (Exception ex)
            {
                log.AppendLine(String.Format("MAPI64Helper could not be started: {0}", ex.Message));
                return false;
            }
        }
    }
}
