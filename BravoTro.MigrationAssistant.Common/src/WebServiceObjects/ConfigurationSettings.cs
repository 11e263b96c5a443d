using System;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The user's migration settings: the Office 365 account and its server, the source profile
    /// and store, the stores to migrate and the switches of the migration. Saved with the client's
    /// migration data. ServerURL and ProxyServer are fields, because autodiscovery fills them by
    /// ref.
    /// </summary>
    [DataContract]
    public class ConfigurationSettings
    {
        [DataMember]
        public string ServerURL;

        [DataMember]
        public string ProxyServer;

        [DataMember]
        public string EmailAddress365 { get; set; }

        [DataMember]
        public string Password365 { get; set; }

        [DataMember]
        public string UserName365 { get; set; }

        [DataMember]
        public string ProfileName { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public string SourceEmailAddress { get; set; }

        [DataMember]
        public string SourceProfileName { get; set; }

        [DataMember]
        public string SourceStoreName { get; set; }

        [DataMember]
        public string SourceUserName { get; set; }

        [DataMember]
        public string SourcePassword { get; set; }

        [DataMember]
        public string Aliases { get; set; }

        /// <summary>
        /// How the source mailbox is reached, e.g. "ExchangeWebDav" or "ExchangeWebServices_EWS".
        /// </summary>
        [DataMember]
        public string MigrationSourceProtocol { get; set; }

        [DataMember]
        public string PWSyncOrder { get; set; }

        [DataMember]
        public DateTime ScheduledMigrationDate { get; set; }

        [DataMember]
        public int MinutesOfInactivity { get; set; }

        [DataMember]
        public int MaxWaitForInactivityMinutes { get; set; }

        [DataMember]
        public bool CacheModeOff { get; set; }

        [DataMember]
        public bool CreateProfileWithNoCacheMode { get; set; }

        [DataMember]
        public bool AutoSetAutodiscoverRegistryKeys { get; set; }

        [DataMember]
        public bool DoNonDataScopeMigrationBeforeOpeningOutlook { get; set; }

        [DataMember]
        public bool ExtractADPassword365 { get; set; }

        [DataMember]
        public bool PromptForPassword { get; set; }

        [DataMember]
        public bool UsePasswordAPI { get; set; }

        [DataMember]
        public bool UseExistingSessionOnDestination { get; set; }

        [DataMember]
        public bool KillOutlookIfItDoesNotClose { get; set; }

        [DataMember]
        public bool CheckDestinationDuringPreCheck { get; set; }

        [DataMember]
        public bool CheckSharedFoldersDuringPrecheck { get; set; }

        [DataMember]
        public bool CheckAutocompleteItemsInGAL { get; set; }

        [DataMember]
        public bool CheckAddressBookAForLegacyAddressesPriorToAutocomplete { get; set; }

        [DataMember]
        public bool CheckDestinationAutocompleteItemsForLegacyAddresses { get; set; }

        [DataMember]
        public bool CheckAddressBookForLegacyAddressesDuringOutlookClosed { get; set; }

        /// <summary>
        /// The stores to migrate; only the first is used.
        /// </summary>
        [DataMember]
        public MigrationStoreCollection StoreSettings { get; set; }

        public ConfigurationSettings()
        {
            StoreSettings = new MigrationStoreCollection();
        }
    }
}
