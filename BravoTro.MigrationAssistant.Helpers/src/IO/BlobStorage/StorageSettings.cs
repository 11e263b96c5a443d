using System.Configuration;

namespace BravoTro.MigrationAssistant.Helpers.IO.BlobStorage
{
    /// <summary>
    /// Connection strings of the storage accounts, read from the program's config file.
    /// </summary>
    public static class StorageSettings
    {
        public static class CommonStorageAccount
        {
            /// <summary>
            /// The account that receives uploaded log files ("LogFileUploadsStorage").
            /// </summary>
            public static string LogFileUploads
            {
                get { return ConfigurationManager.AppSettings["LogFileUploadsStorage"]; }
            }
        }
    }
}
