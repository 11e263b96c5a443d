/*
 * Holds one user's migration record: the migration settings, a Windows identifier, a PC token and
 * a migration date. It is stored under the user application data folder through the StoreData
 * overrides. PersistedClientData.GetClientMigrationData loads it and returns a new instance when
 * nothing is found. SaveDataToFile writes it back through PersistedClientData.UpdateStoreData.
 */
using System;
using System.Runtime.Serialization;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    [DataContract(Namespace = "")]
    public class ClientMigrationData : StoreData
    {
        #region Variables & Constants

        #region Encrypted

        public static bool Encrypted
        {
            get
            {
                // Encryption is on only when both the per-file constant and the global EncryptData
                // setting are true. If either is false, IsEncrypted reports false for both reading
                // and writing.
                return ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.Encrypt && AppSettings.EncryptData;
            }
        }
        #endregion

        #endregion

        #region MethodResponse and Properties

        [DataMember]
        public UserMigrationSettings MigrationSettings { get; set; }

        [DataMember]
        public string WindowsID;

        [DataMember]
        public Guid PCToken;

        [DataMember]
        public DateTime MigrationDate;

        #endregion

        #region Store Overrides

        public override string FileName
        {
            get { return ApplicationConstants.LocalFiles.ClientMigrationDataXMLFile.FileName; }
        }

        public override string Folder
        {
            get { return StorageHelper.GetUserAppDataFolder; }
        }

        public ClientMigrationData()
        {
            // A fresh object starts with empty settings rather than null, so callers can read
            // MigrationSettings straight away.
            this.MigrationSettings = new UserMigrationSettings();
            // DateTime.MinValue is also the default for a DateTime field. Callers can compare
            // against it to tell that no date has been assigned.
            MigrationDate = DateTime.MinValue;
        }

        public override bool IsEncrypted
        {
            get { return ClientMigrationData.Encrypted; }
        }

        #endregion
    }
}
