using System;
using System.Configuration;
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
        /// When the program was built, in UTC, fixed in its version "1.0.*": the compiler makes the
        /// build number the days since 1 January 2000 and the revision half the seconds since
        /// midnight, local time. Null for a program without such a version.
        /// </summary>
        public static DateTime? AppVersionDate
        {
            get
            {
                Version version = Program.GetName().Version;
                if (version.Build <= 0)
                    return null;
                return new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Local).AddDays(version.Build).AddSeconds(version.Revision * 2).ToUniversalTime();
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
