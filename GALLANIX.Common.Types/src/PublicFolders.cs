/*
 * Data contract for a public folder, ordered by email. The two constructors set the same defaults,
 * with mail enabled and all other flags false. The members list starts empty rather than null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class PublicFolders : IComparable<PublicFolders>
    {
        [DataMember]
        public string email { get; set; }

        [DataMember]
        public List<Member> members { get; set; }

        [DataMember]
        public bool fancyMode { get; set; }

        [DataMember]
        public bool migrateMail { get; set; }

        [DataMember]
        public bool allUsersHaveAccess { get; set; }

        [DataMember]
        public bool mailEnabled { get; set; }

        [DataMember]
        public bool hideFromAddressList { get; set; }

        [DataMember]
        public bool locked { get; set; }

        [DataMember]
        public string migrationSource { get; set; }

        [DataMember]
        public bool matched { get; set; }

        [DataMember]
        public string destEmail { get; set; }

        public PublicFolders()
        {
            this.email = "";
            this.fancyMode = false;
            this.migrateMail = false;
            this.allUsersHaveAccess = false;
            this.mailEnabled = true;
            this.hideFromAddressList = false;
            this.locked = false;
            this.migrationSource = "";
            this.members = new List<Member>();
            this.matched = false;
            this.destEmail = "";
        }

        /// <summary>
        /// The name goes straight into email without the quoted-name parsing that the other types
        /// use. For example, "Name" &lt;addr&gt; is kept whole.
        /// </summary>
        public PublicFolders(string sName)
        {
            this.email = sName;
            this.fancyMode = false;
            this.migrateMail = false;
            this.allUsersHaveAccess = false;
            this.mailEnabled = true;
            this.hideFromAddressList = false;
            this.locked = false;
            this.migrationSource = "";
            this.members = new List<Member>();
            this.matched = false;
            this.destEmail = "";
        }

        /// <summary>
        /// A null argument returns 1, and a null email sorts before any string. The comparison is
        /// culture-sensitive.
        /// </summary>
        public int CompareTo(PublicFolders myD2)
        {
            return myD2 == null ? 1 : String.Compare(this.email, myD2.email);
        }
    }
}
