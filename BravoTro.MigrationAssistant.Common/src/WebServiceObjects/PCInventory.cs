using System;
using System.Linq;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Hardware and software facts of the PC, sent with the activation request and saved with the
    /// PC data.
    /// </summary>
    [DataContract]
    public class PCInventory
    {
        [DataMember]
        public DateTime RequestTime { get; set; }

        [DataMember]
        public string Image { get; set; }

        [DataMember]
        public string SystemType { get; set; }

        [DataMember]
        public string OS { get; set; }

        [DataMember]
        public string CPUType { get; set; }

        [DataMember]
        public string CPUManufacturer { get; set; }

        /// <summary>
        /// Physical memory in bytes.
        /// </summary>
        [DataMember]
        public long MemorySize { get; set; }

        [DataMember]
        public int DriveSpaceKB { get; set; }

        [DataMember]
        public bool ADDetected { get; set; }

        [DataMember]
        public string ADDomainName { get; set; }

        [DataMember]
        public string OutlookVersion { get; set; }

        [DataMember]
        public string OfficeVersion { get; set; }

        [DataMember]
        public string LanguageIDs { get; set; }

        [DataMember]
        public bool PatchMissing { get; set; }

        [DataMember]
        public string AppVersion { get; set; }

        [DataMember]
        public DateTime AppInstallationDate { get; set; }

        [DataMember]
        public string Notes { get; set; }

        /// <summary>
        /// One "Name: value" line for each fact, for the log.
        /// </summary>
        public override string ToString()
        {
            return string.Join(Environment.NewLine, GetType().GetProperties().Select(p => string.Format("{0}: {1}", p.Name, p.GetValue(this))));
        }
    }
}
