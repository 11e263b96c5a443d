/*
 * Captures one user's email setup: the email accounts, autocomplete items, and the default new and
 * reply signatures, along with the error reasons recorded when a capture failed. It is stored
 * under the user application data folder through StoreData, and PersistedClientData.GetEmailData
 * returns a new instance when no file can be read.
 */
using System;
using System.Runtime.Serialization;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    [DataContract(Namespace = "")]
    public class EmailData : StoreData
    {
        #region Variables & Constants

        #region Encrypted

        public static bool Encrypted
        {
            get
            {
                // Both the file constant and the global EncryptData setting must be true for the
                // email file to be encrypted.
                return ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.Encrypt && AppSettings.EncryptData;
            }
        }
        #endregion

        #endregion

        #region Properties

        /// <summary>
        /// DateTime.MinValue on a new object, so it can be compared against that value to see
        /// whether a capture time was set.
        /// </summary>
        [DataMember]
        public DateTime EmailDataCapturedAt;

        [DataMember]
        public EmailAccountCollection EmailAccounts;

        [DataMember]
        public AutocompleteItemCollection AutocompleteItems;

        [DataMember]
        public string AutocompleteErrorReason;

        /// <summary>
        /// Nullable. The constructor starts it at false, not null, so null appears only if
        /// something assigns it later.
        /// </summary>
        [DataMember]
        public Boolean? DefaultSignaturesCaptured;

        [DataMember]
        public string DefaultSignatureNew;

        [DataMember]
        public string DefaultSignatureReply;

        [DataMember]
        public string SignatureErrorReason;
        #endregion

        #region Store Overrides

        public override string FileName
        {
            get { return ApplicationConstants.LocalFiles.EmailProfilesDataXMLFile.FileName; }
        }

        public override string Folder
        {
            get { return StorageHelper.GetUserAppDataFolder; }
        }

        /// <summary>
        /// The collections start empty rather than null, so code using the fallback object from
        /// GetEmailData can enumerate them without null checks.
        /// </summary>
        public EmailData()
        {
            EmailDataCapturedAt = DateTime.MinValue;
            EmailAccounts = new EmailAccountCollection();
            AutocompleteItems = new AutocompleteItemCollection();
            DefaultSignaturesCaptured = false;

        }

        public override bool IsEncrypted
        {
            get { return EmailData.Encrypted; }
        }
        #endregion
    }
}
