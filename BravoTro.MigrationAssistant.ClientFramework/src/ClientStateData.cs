/*
 * Holds one user's client state: the profile and store choices, the polling interval, the last
 * SKOA state, sign-in and completion flags, and the names of users whose migration has finished.
 * It is stored under the user application data folder and loaded by
 * PersistedClientData.GetClientStateData, which falls back to a new instance. The two methods at
 * the end accept a UsersCompleted list that is null, because the constructor sets nothing.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Storage;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    [DataContract(Namespace = "")]
    public class ClientStateData: StoreData
    {
        #region Variables & Constants

        #region Encrypted

        public static bool Encrypted
        {
            get
            {
                // Both the file constant and AppSettings.EncryptData must be true. Otherwise the
                // state file is handled unencrypted.
                return ApplicationConstants.LocalFiles.ClientStateDataXMLFile.Encrypt && AppSettings.EncryptData;
            }
        }
        #endregion

        #endregion

        #region Properties

        [DataMember]
        public String ProfilesAvailable { get; set; }

        [DataMember]
        public String ProfileToMigrate { get; set; }

        [DataMember]
        public String StoreToMigrate { get; set; }

        [DataMember]
        public Boolean DoNotAttachAdditionalStores { get; set; }

        [DataMember]
        public string PreviousDefaultProfile { get; set; }

        /// <summary>
        /// Execution Frequency of Query Provisioning
        /// </summary>
        [DataMember]
        public double CurrentPollingInterval { get; set; }

        [DataMember]
        public BravoTro.MigrationAssistant.Common.Constants.ApplicationConstants.SKOAStates LastSKOAState { get; set; }

        [DataMember]
        public Boolean SignedIn { get; set; }

        [DataMember]
        public Boolean MigrationCompleted { get; set; }

        /// <summary>
        /// Starts null on a new object. Use AddCompletedUser and IsUserMigrationCompleted rather
        /// than touching the list directly.
        /// </summary>
        [DataMember]
        public List<String> UsersCompleted { get; set; }

       [DataMember]
        public DateTime LastSetTime { get; set; }
       
        [DataMember]
        public string WindowsID;

        [DataMember]
        public Guid PCToken;

        /// <summary>
        /// Not set by the constructor, so a new object holds DateTime.MinValue here.
        /// </summary>
        [DataMember]
        public DateTime UserSpecificDelayPollTill;

        #endregion

        #region Store Overrides   
           
        public override string FileName
        {
            get { return ApplicationConstants.LocalFiles.ClientStateDataXMLFile.FileName; }
        }

        public override string Folder
        {
            get { return StorageHelper.GetUserAppDataFolder; }
        }

        /// <summary>
        /// Leaves every member at its type default: null strings and list, false flags, zero
        /// interval and DateTime.MinValue dates.
        /// </summary>
        public ClientStateData()
        {

        }

        public override bool IsEncrypted
        {
            get { return ClientStateData.Encrypted; }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Creates the list on first use. There is no duplicate check, so adding "bob" twice stores
        /// two entries; IsUserMigrationCompleted still answers true either way.
        /// </summary>
        public void AddCompletedUser(string username)
        {
            if (UsersCompleted == null) UsersCompleted = new List<string>();
            UsersCompleted.Add(username);
        }

        /// <summary>
        /// A null list means no user has completed. Contains uses default string equality, which is
        /// case-sensitive, so "Bob" does not match "bob".
        /// </summary>
        public bool IsUserMigrationCompleted(string username)
        {
            return UsersCompleted != null && UsersCompleted.Contains(username);
        }

        #endregion
    }
}
