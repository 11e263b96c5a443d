using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// An entry of Outlook's autocomplete list; Type is the address type, e.g. "EX" or "SMTP".
    /// </summary>
    [DataContract]
    public class AutocompleteItem
    {
        [DataMember]
        public string Type { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string SMTPAddress { get; set; }

        /// <summary>
        /// The entry as it is added to a nickname list: "Name &lt;address&gt;", or the bare
        /// address when there is no name.
        /// </summary>
        public string nicknameEntry()
        {
            return string.IsNullOrEmpty(Name) ? SMTPAddress : string.Format("{0} <{1}>", Name, SMTPAddress);
        }
    }

    [CollectionDataContract]
    public class AutocompleteItemCollection : List<AutocompleteItem>
    {
    }
}
