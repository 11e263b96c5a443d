using System;
using System.Configuration;
using System.IO;
using System.Reflection;

namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Facts of the running program: its version and build date come from the program's own
    /// assembly, the storage and message limits from its config file (appSettings).
    /// </summary>
    public static class AppSettings
    {
        private static Assembly Program
        {
            get { return Assembly.GetEntryAssembly() ?? typeof(AppSettings).Assembly; }
        }

        public static string AppVersion
        {
            get { return Program.GetName().Version.ToString(); }
        }

        /// <summary>
        /// When the program was built (the time its assembly file was written), in UTC.
        /// </summary>
        public static DateTime? AppVersionDate
        {
            get
            {
                try
                {
                    return File.GetLastWriteTimeUtc(Program.Location);
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Data files whose own flag allows it are stored encrypted unless "EncryptData" is false.
        /// </summary>
        public static bool EncryptData
        {
            get { return !string.Equals(ConfigurationManager.AppSettings["EncryptData"], "false", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Longest text sent in one SOAP field; "MaxSOAPStringBytes", 65536 when not set.
        /// </summary>
        public static int MaxSOAPStringBytes
        {
            get
            {
                int value;
                return int.TryParse(ConfigurationManager.AppSettings["MaxSOAPStringBytes"], out value) ? value : 65536;
            }
        }
    }
}
