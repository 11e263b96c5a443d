/*
 * Data contract for a mailbox to be created, ordered by EmailAddress. The string constructor
 * splits a quoted-name form into the address and the display name.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class NewMailboxes : IComparable<NewMailboxes>
    {
        [DataMember]
        public string EmailAddress { get; set; }

        /// <summary>
        /// This member is private, but it is still serialized because it carries DataMember.
        /// </summary>
        [DataMember]
        string _EmailName { get; set; }
        
        [DataMember]
        public string Aliases { get; set; }

        [DataMember]
        public string Action { get; set; }

        [DataMember]
        public string ActionText { get; set; }

        /// <summary>
        /// Leaves every member null.
        /// </summary>
        public NewMailboxes() { }

        public NewMailboxes(string sEmail)
        {
            Match myM = _LongformEmailRegex.Match(sEmail);

            if (myM.Success)
            {
                EmailAddress = myM.Groups["ADDRESS"].Value;
                // The name is captured only for the quoted form. For a bare address, _EmailName
                // stays null.
                _EmailName = myM.Groups["NAME"].Value;
            }

            else
            {
                EmailAddress = sEmail;
            }
        }

        /// <summary>
        /// A null argument returns 1. A null EmailAddress sorts first under culture-sensitive
        /// comparison.
        /// </summary>
        public int CompareTo(NewMailboxes myNM)
        {
            return myNM == null ? 1 : String.Compare(this.EmailAddress, myNM.EmailAddress);
        }

        /// <summary>
        /// Regex pattern for pulling email address from strings like  "name here" &lt;address&gt;
        /// </summary>
        static Regex _LongformEmailRegex = new Regex("^\"(?<NAME>.*)\"[ ]+<(?<ADDRESS>.*)>$", RegexOptions.Compiled);
    }
}
