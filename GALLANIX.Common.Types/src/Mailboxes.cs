/*
 * Data contract for a mailbox, keyed and ordered by email address. The constructors create the
 * alias, merged and forward lists and a FancyData with its own defaults, so these start empty
 * rather than null. Unlike Distributions, the default here is fancyMode true.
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
    public class Mailboxes : IComparable<Mailboxes>
    {
        [DataMember]
        public string email { get; set; }

        [DataMember]
        public List<Alias> alias { get; set; }

        [DataMember]
        public string plan { get; set; }

        [DataMember]
        public bool fancyMode { get; set; }

        [DataMember]
        public FancyData fancyData { get; set; }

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
        public string firstName { get; set; }

        [DataMember]
        public string lastName { get; set; }

        /// <summary>
        /// Neither constructor sets firstName or lastName, so both stay null until assigned.
        /// </summary>
        public Mailboxes()
        {
            email = "";
            alias = new List<Alias>();
            plan = "";
            fancyMode = true;
            fancyData = new FancyData();
            mergedEmails = new List<string>();
            forwardEmails = new List<string>();
            locked = false;
            matched = false;
            destEmail = "";
        }

        /// <summary>
        /// The input is not checked for null, and Regex.Match throws ArgumentNullException on null.
        /// For example, "Name" &lt;addr&gt; is stored as "addr", while any other text is stored as
        /// given.
        /// </summary>
        public Mailboxes(string sEmail)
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

            // These defaults match the parameterless constructor, so a change to one should be
            // made in both.
            alias = new List<Alias>();
            plan = "";
            fancyMode = true;
            fancyData = new FancyData();
            mergedEmails = new List<string>();
            forwardEmails = new List<string>();
            locked = false;
            matched = false;
            destEmail = "";
        }

        /// <summary>
        /// Orders by email with a culture-sensitive string comparison; a null email sorts first, and
        /// any instance after null.
        /// </summary>
        public int CompareTo(Mailboxes myM2)
        {
            return myM2 == null ? 1 : String.Compare(this.email, myM2.email);
        }

        /// <summary>
        /// Regex pattern for pulling email address from strings like  "name here" &lt;address&gt;
        /// </summary>
        static Regex _LongformEmailRegex = new Regex("^\"(?<NAME>.*)\"[ ]+<(?<ADDRESS>.*)>$", RegexOptions.Compiled);

    }
}
