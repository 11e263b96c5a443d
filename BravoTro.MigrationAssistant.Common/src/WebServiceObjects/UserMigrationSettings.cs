using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The settings of one user's migration and the limits it must keep.
    /// </summary>
    [DataContract]
    public class UserMigrationSettings
    {
        [DataMember]
        public ConfigurationSettings ConfigurationSettings { get; set; }

        [DataMember]
        public PreReqs PreReqs { get; set; }

        public UserMigrationSettings()
        {
            ConfigurationSettings = new ConfigurationSettings();
            PreReqs = new PreReqs();
        }
    }

    /// <summary>
    /// Prerequisites of a migration.
    /// </summary>
    [DataContract]
    public class PreReqs
    {
        /// <summary>
        /// Largest mailbox the destination takes; the engine uses it as its largest store size.
        /// </summary>
        [DataMember]
        public long MaxMailBoxSize { get; set; }
    }
}
