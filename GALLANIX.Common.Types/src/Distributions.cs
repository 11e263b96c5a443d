/*
 * Data contract for a distribution group, keyed and ordered by email address. The constructor
 * reduces a quoted-name form such as "Name" <addr> to the bare address and fills in the remaining
 * settings. The members and owners lists are not created here, so they stay null until assigned.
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
    public class Distributions : IComparable<Distributions>
    {
        [DataMember]
        public string email { get; set; }

        [DataMember]
        public List<Member> members { get; set; }

        [DataMember]
        public List<Member> owners { get; set; }

        [DataMember]
        public bool fancyMode { get; set; }

        [DataMember]
        public bool canEmailFromOutside { get; set; }

        [DataMember]
        public bool isHiddenFromAddressBook { get; set; }

        [DataMember]
        public string mailTip { get; set; }

        [DataMember]
        public string description { get; set; }

        [DataMember]
        public bool locked { get; set; }

        [DataMember]
        public DistributionGroupCreationSource creationSource { get; set; }

        /// <summary>
        /// Chains with an empty string, so email is left null and the description becomes just
        /// "Distribution group for ".
        /// </summary>
        public Distributions() : this("") { }

        public Distributions(string sEmail)
        {
            // Null or empty input skips both assignments and leaves email null, without throwing.
            if (!String.IsNullOrEmpty(sEmail))
            {
                // The pattern needs a quoted name, one or more spaces, then an address in angle
                // brackets. For example, "Sales" <addr> yields "addr", while a bare address
                // matches nothing and is stored unchanged.
                Match myM = _LongformEmailRegex.Match(sEmail);

                if (myM.Success)
                {
                    this.email = myM.Groups["ADDRESS"].Value;
                }

                else
                {
                    this.email = sEmail;
                }
            }
            
            this.fancyMode = false;
            this.locked = false;
            this.isHiddenFromAddressBook = false;
            this.canEmailFromOutside = true;
            this.mailTip = "";
            // This runs after email is set, so it embeds the extracted address rather than the raw
            // input.
            this.description = "Distribution group for " + this.email;
            this.creationSource = DistributionGroupCreationSource.Unknown;
        }

        /// <summary>
        /// A null argument returns 1, so any instance sorts after null. String.Compare is
        /// culture-sensitive and places a null email before any string.
        /// </summary>
        public int CompareTo(Distributions myD2)
        {
            return myD2 == null ? 1 : String.Compare(this.email, myD2.email);
        }

        /// <summary>
        /// Regex pattern for pulling email address from strings like  "name here" &lt;address&gt;
        /// </summary>
        static Regex _LongformEmailRegex = new Regex("^\"(?<NAME>.*)\"[ ]+<(?<ADDRESS>.*)>$", RegexOptions.Compiled);
    }
}
