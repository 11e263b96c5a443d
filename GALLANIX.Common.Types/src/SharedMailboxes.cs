/*
 * Data contract for a shared mailbox, ordered by email address. Its member, merged and forward
 * lists start empty, and the type defaults to a fixed code string. The two-argument constructor
 * runs the one-argument constructor first and then replaces the type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class SharedMailboxes : IComparable<SharedMailboxes>
    {
        [DataMember]
        public string email { get; set; }

        [DataMember]
        public List<Member> members { get; set; }

        [DataMember]
        public bool fancyMode { get; set; }

        [DataMember]
        public List<string> mergedEmails { get; set; }

        [DataMember]
        public List<string> forwardEmails { get; set; }

        [DataMember]
        public bool locked { get; set; }

        [DataMember]
        public bool matched { get; set; }

        [DataMember]
        public string destEmail { get; set; }

        [DataMember]
        public bool created { get; set; }
        
        [DataMember]
        public string type { get; set; }

        /// <summary>
        /// The created flag is not set, so it keeps the bool default of false. The default type
        /// string matches the one-argument constructor.
        /// </summary>
        public SharedMailboxes()
        {
            email = "";
            fancyMode = false;
            locked = false;
            members = new List<Member>();
            mergedEmails = new List<string>();
            forwardEmails = new List<string>();
            matched = false;
            destEmail = "";
            type = "772370000";
        }

        /// <summary>
        /// Null input makes Regex.Match throw ArgumentNullException. For example, "Name"
        /// &lt;addr&gt; is stored as "addr".
        /// </summary>
        public SharedMailboxes(string sEmail)
        {
            Match myM = _LongformEmailRegex.Match(sEmail);

            if (myM.Success)
            {
                email = myM.Groups["ADDRESS"].Value;
            }

            else
            {
                email = sEmail;
            }

            fancyMode = false;
            locked = false;
            members = new List<Member>();
            mergedEmails = new List<string>();
            forwardEmails = new List<string>();
            matched = false;
            destEmail = "";
            type = "772370000";
        }
        
        /// <summary>
        /// The chained constructor runs first, so this assignment overrides its default type, even
        /// when sType is null.
        /// </summary>
        public SharedMailboxes(string sEmail, string sType) : this(sEmail)
        {
            type = sType;
        }

        /// <summary>
        /// A null argument returns 1, and a null email sorts first under culture-sensitive
        /// comparison.
        /// </summary>
        public int CompareTo(SharedMailboxes myD2)
        {
            return myD2 == null ? 1 : String.Compare(this.email, myD2.email);
        }

        /// <summary>
        /// Regex pattern for pulling email address from strings like  "name here" &lt;address&gt;
        /// </summary>
        static Regex _LongformEmailRegex = new Regex("^\"(?<NAME>.*)\"[ ]+<(?<ADDRESS>.*)>$", RegexOptions.Compiled);
    }
}
