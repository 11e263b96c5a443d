using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// A mail account of a profile and the stores that belong to it; saved with the email data.
    /// </summary>
    [DataContract]
    public class EmailAccount
    {
        /// <summary>
        /// The account's name as the profile shows it.
        /// </summary>
        [DataMember]
        public string AccountID { get; set; }

        [DataMember]
        public string AccountType { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public ProfileStoreCollection Stores { get; set; }
    }

    [CollectionDataContract]
    public class EmailAccountCollection : List<EmailAccount>
    {
    }

    /// <summary>
    /// A store of a profile: its entry id, kind (e.g. "PstUnicode"), name and size.
    /// </summary>
    [DataContract]
    public class ProfileStore
    {
        [DataMember]
        public string StoreID { get; set; }

        [DataMember]
        public string StoreType { get; set; }

        [DataMember]
        public string StoreName { get; set; }

        [DataMember]
        public double StoreSize { get; set; }
    }

    [CollectionDataContract]
    public class ProfileStoreCollection : List<ProfileStore>
    {
    }
}
