/*
 * Holds one user's account record: the account name and password, the user and PC tokens, the
 * Windows user, SID, profile path and application data folder path. It is stored under the user
 * application data folder. It is encrypted only when both the file constant and the global
 * EncryptData setting allow it, and PersistedClientData.GetUserData returns a new instance when
 * nothing is read.
 */
using System;
using System.Runtime.Serialization;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    [DataContract(Namespace = "")]
    public class SKUserData : StoreData
    {
        #region Variables & Constants

        #region Encrypted

        public static bool Encrypted
        {
            get
            {
                // If either flag is false, the file is both written and read with encryption off.
                return ApplicationConstants.LocalFiles.SKUserDataXMLFile.Encrypt && AppSettings.EncryptData;
            }
        }
        #endregion

        #endregion

        #region Properties

        [DataMember]
        public string BravoTroUserName { get; set; }

        [DataMember]
        public string BravoTroPassword { get; set; }

        /// <summary>
        /// Guid.Empty on a new object, so compare against Guid.Empty to tell an unset token.
        /// </summary>
        [DataMember]
        public Guid UserToken { get; set; }

        [DataMember]
        public Guid PCToken { get; set; }

        [DataMember]
        public string WindowsUser { get; set; }

        [DataMember]
        public string SID { get; set; }

        [DataMember]
        public string ProfilePath { get; set; }

        [DataMember]
        public string AppDataFolderPath { get; set; }
        #endregion

        #region Store Overrides

        public override string FileName
        {
            get { return ApplicationConstants.LocalFiles.SKUserDataXMLFile.FileName; }
        }

        public override string Folder
        {
            get { return StorageHelper.GetUserAppDataFolder; }
        }

        /// <summary>
        /// Only the name, password and Windows user strings are set to empty. SID, ProfilePath and
        /// AppDataFolderPath stay null on a new object.
        /// </summary>
        public SKUserData()
        {
            BravoTroUserName = string.Empty;
            BravoTroPassword = string.Empty;
            PCToken = Guid.Empty;
            UserToken = Guid.Empty;
            WindowsUser = string.Empty;
        }

        public override bool IsEncrypted
        {
            get { return SKUserData.Encrypted; }
        }
        #endregion
    }
}
