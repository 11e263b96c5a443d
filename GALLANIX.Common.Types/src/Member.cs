/*
 * Serializable data contract holding one member address. The string constructor reduces a "Name"
 * <addr> form to the bare address.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class Member
    {
        [DataMember]
        public string item { get; set; }

        public Member()
        {
            item = "";
        }

        public Member(string sEmail)
        {
            // Unlike the Distributions constructor, this has no null check, so null input makes
            // Regex.Match throw ArgumentNullException. Input that does not match the pattern is
            // stored as given.
            Match myM = _LongformEmailRegex.Match(sEmail);

            if (myM.Success)
            {
                item = myM.Groups["ADDRESS"].Value;
            }

            else
            { 
                item = sEmail;
            }
        }

        /// <summary>
        /// Regex pattern for pulling email address from strings like  "name here" &lt;address&gt;
        /// </summary>
        static Regex _LongformEmailRegex = new Regex("^\"(?<NAME>.*)\"[ ]+<(?<ADDRESS>.*)>$", RegexOptions.Compiled);
    }
}
