using System;
using System.Configuration;
using System.IO;

namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Names of the files, folders, pipes and service addresses that the assistant, its MAPI helper
    /// and the client framework share. Addresses of outside services are read from the program's
    /// config file (appSettings), so no address is fixed in the code.
    /// </summary>
    public static class ApplicationConstants
    {
        /// <summary>
        /// Folder of the product under a base folder, e.g. LocalAppData\ZentaFen\SKOA.
        /// </summary>
        public static readonly string SKOAFolderPath = Path.Combine("ZentaFen", "SKOA");

        /// <summary>
        /// Password reset page; {0} is the user's email address.
        /// </summary>
        public static string ZentaFenPasswordUrl
        {
            get { return ConfigurationManager.AppSettings["ZentaFenPasswordUrl"]; }
        }

        public static class ZentaFenAPIEndPoints
        {
            /// <summary>
            /// Where the Outlook setup report is posted for activation.
            /// </summary>
            public static string PostSKOAActivation
            {
                get { return ConfigurationManager.AppSettings["PostSKOAActivation"]; }
            }

            /// <summary>
            /// Where issue reports are posted.
            /// </summary>
            public static string PostIssueReport
            {
                get { return ConfigurationManager.AppSettings["PostIssueReport"]; }
            }

            /// <summary>
            /// Where notes on issue reports are posted.
            /// </summary>
            public static string PostIssueReportNote
            {
                get { return ConfigurationManager.AppSettings["PostIssueReportNote"]; }
            }

            /// <summary>
            /// Where migration updates are posted.
            /// </summary>
            public static string PostMigrationUpdate
            {
                get { return ConfigurationManager.AppSettings["PostMigrationUpdate"]; }
            }
        }

        public static class SystemFolders
        {
            /// <summary>
            /// The user's data folder; the app log and the per-user data files live here.
            /// </summary>
            public static readonly string SKOAAppDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SKOAFolderPath);

            /// <summary>
            /// The machine-wide data folder shared with the service.
            /// </summary>
            public static readonly string SKOAServiceDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), SKOAFolderPath);
        }

        public static class LocalFiles
        {
            public enum LogFiles
            {
                LogFileApp,
                LogFileService,
                ForApp = LogFileApp
            }

            public static class LogFileApp
            {
                public static readonly string FilePath = SystemFolders.SKOAAppDataFolder;
                public static readonly string FilePathAndName = Path.Combine(FilePath, "SKOA.log");
            }

            public static class LogFileService
            {
                public static readonly string FilePath = SystemFolders.SKOAServiceDataFolder;
                public static readonly string FilePathAndName = Path.Combine(FilePath, "SKOAService.log");
            }

            public static class ImageFiles
            {
                public static readonly string FileName = "SKOA.png";
            }

            /// <summary>
            /// Encrypt says whether a file may be stored encrypted; AppSettings.EncryptData must
            /// allow it as well.
            /// </summary>
            public static class ClientMigrationDataXMLFile
            {
                public static readonly string FileName = "ClientMigrationData.xml";
                public static readonly bool Encrypt = true;
            }

            public static class ClientStateDataXMLFile
            {
                public static readonly string FileName = "ClientStateData.xml";
                public static readonly bool Encrypt = false;
            }

            public static class EmailProfilesDataXMLFile
            {
                public static readonly string FileName = "EmailProfilesData.xml";
                public static readonly bool Encrypt = true;
            }

            public static class PCDataXMLFile
            {
                public static readonly string FileName = "PCData.xml";
                public static readonly bool Encrypt = false;
            }

            public static class SKUserDataXMLFile
            {
                public static readonly string FileName = "SKUserData.xml";
                public static readonly bool Encrypt = true;
            }
        }

        /// <summary>
        /// The named pipe between the assistant (Client) and its MAPI helper (Helper).
        /// </summary>
        public static class Pipe
        {
            public static class Names
            {
                public static readonly string MAPIHelperPipe = "BravoTro.MigrationAssistant.MAPIHelper";
            }

            public static class Targets
            {
                public static readonly string Client = "Client";
                public static readonly string Helper = "Helper";
            }
        }

        /// <summary>
        /// Where the assistant stands with the user's Outlook and migration.
        /// </summary>
        public enum SKOAStates
        {
            None,
            OutlookNotFound,
            OutlookV2016Unsupported,
            OutlookPatchUpdated,
            MigrationSuccess,
            MigrationFailure
        }
    }
}
