/*
 * Serializable settings for an address, with defaults of an "individual" address type, "migrate"
 * as the address data, and empty email strings.
 */
using System;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class FancyData
    {
        [DataMember]
        public string addressType { get; set; }

        [DataMember]
        public string addressEmail { get; set; }

        [DataMember]
        public string addressData { get; set; }

        [DataMember]
        public string migrateEmail { get; set; }

        public FancyData()
        {
            addressType = "individual";
            addressEmail = "";
            addressData = "migrate";
            migrateEmail = "";
        }
    }
}
