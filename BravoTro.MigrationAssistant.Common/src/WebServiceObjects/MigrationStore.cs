using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// A store to migrate and what to migrate from it. Null thresholds mean no limit.
    /// </summary>
    [DataContract]
    public class MigrationStore
    {
        [DataMember]
        public string StoreID { get; set; }

        /// <summary>
        /// What to migrate, e.g. "Switch Profile", "PST Files", "AutoComplete Data".
        /// </summary>
        [DataMember]
        public MailboxScopeCollection Scopes { get; set; }

        [DataMember]
        public DateTime? HistoricAppointmentDateThreshold { get; set; }

        [DataMember]
        public DateTime? HistoricMailDateThreshold { get; set; }

        [DataMember]
        public int? MigratedMailSizeCutoff_KB { get; set; }
    }

    [CollectionDataContract]
    public class MigrationStoreCollection : List<MigrationStore>
    {
    }

    [CollectionDataContract]
    public class MailboxScopeCollection : List<string>
    {
    }
}
