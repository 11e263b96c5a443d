// Stand-in for the address book and autocomplete types of the Redemption COM library (RDOAddressBook,
// RDOAddressList, RDOAddressEntries, RDOAddressEntry, RDONicknames, RDONickName), written from the
// engine's calls. The directory (GAL) is the <entry> and <group> elements that the profile's Exchange
// mailbox files hold; names also resolve against contacts with an Email1Address; the autocomplete
// list is the <nick> elements of a store's file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;

namespace Redemption
{
    public class RDOAddressBook
    {
        readonly RDOSession session;

        internal RDOAddressBook(RDOSession session)
        {
            this.session = session;
        }

        /// <summary>The directory of the profile's Exchange mailboxes; null when they hold none.</summary>
        public RDOAddressList GAL
        {
            get
            {
                List<RDOAddressEntry> directory = Directory();
                return directory.Count == 0 ? null : new RDOAddressList(directory);
            }
        }

        /// <summary>The directory, or the contacts when there is none.</summary>
        public RDOAddressList DefaultAddressList
        {
            get { return GAL ?? new RDOAddressList(Contacts()); }
        }

        /// <summary>Resolves a name or address against the directory and the contacts.</summary>
        public RDOAddressEntries ResolveNameEx(string name)
        {
            return new RDOAddressList(Directory().Concat(Contacts()).ToList()).ResolveNameEx(name);
        }

        internal List<RDOAddressEntry> Directory()
        {
            return session.StoreList.OfType<RDOExchangeMailboxStore>()
                .SelectMany(s => Held(s, store => store.File.Root.Elements().Where(e => e.Name == "entry" || e.Name == "group")))
                .Select(e => new RDOAddressEntry(session, e))
                .GroupBy(e => e.Address.ToUpperInvariant()).Select(g => g.First()).ToList();
        }

        List<RDOAddressEntry> Contacts()
        {
            return session.StoreList
                .SelectMany(s => Held(s, store => store.GetDefaultFolder(rdoDefaultFolders.olFolderContacts).el.Elements("item")))
                .Where(c => Props.Text(c, "Email1Address") != "")
                .Select(c => new RDOAddressEntry(session, "SMTP", Props.Text(c, "FullName"), Props.Text(c, "Email1Address"), Props.Text(c, "Email1Address"))).ToList();
        }

        /// <summary>What a store holds; a store that cannot be opened holds nothing.</summary>
        static IEnumerable<XElement> Held(RDOStore store, Func<RDOStore, IEnumerable<XElement>> read)
        {
            try
            {
                return read(store).ToList();
            }
            catch (COMException)
            {
                return Enumerable.Empty<XElement>();
            }
        }

        /// <summary>The entry an entry ID names (the hex of "type:address"); one-off when the directory has none.</summary>
        internal RDOAddressEntry FromID(string entryID)
        {
            string[] parts;
            try
            {
                byte[] bytes = Enumerable.Range(0, entryID.Length / 2).Select(i => Convert.ToByte(entryID.Substring(2 * i, 2), 16)).ToArray();
                parts = Encoding.UTF8.GetString(bytes).Split(new[] { ':' }, 2);
            }
            catch (FormatException)
            {
                parts = new string[0];
            }
            if (parts.Length != 2)
            {
                throw Mapi.Error("MAPI_E_INVALID_ENTRYID", "'" + entryID + "' is not an address entry ID");
            }
            return Directory().FirstOrDefault(e => e.Type == parts[0] && string.Equals(e.Address, parts[1], StringComparison.OrdinalIgnoreCase))
                ?? new RDOAddressEntry(session, parts[0], parts[1], parts[1], parts[0] == "SMTP" ? parts[1] : "");
        }
    }

    public class RDOAddressList
    {
        readonly List<RDOAddressEntry> entries;

        internal RDOAddressList(List<RDOAddressEntry> entries)
        {
            this.entries = entries;
        }

        public RDOAddressEntries AddressEntries
        {
            get { return new RDOAddressEntries(entries); }
        }

        /// <summary>The entries whose name, alias or SMTP address starts with the text, or whose address is the text; none is an error.</summary>
        public RDOAddressEntries ResolveNameEx(string name)
        {
            Func<string, bool> starts = value => !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(name) && value.StartsWith(name, StringComparison.OrdinalIgnoreCase);
            List<RDOAddressEntry> found = entries.Where(e => starts(e.Name) || starts(e.Alias) || starts(e.SMTPAddress)
                || string.Equals(e.Address, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (found.Count == 0)
            {
                throw Mapi.Error("MAPI_E_NOT_FOUND", "'" + name + "' could not be resolved");
            }
            return new RDOAddressEntries(found);
        }
    }

    /// <summary>Address entries, 1-based, with a GetFirst/GetNext cursor.</summary>
    public class RDOAddressEntries
    {
        readonly List<RDOAddressEntry> entries;
        int cursor;

        internal RDOAddressEntries(List<RDOAddressEntry> entries)
        {
            this.entries = entries;
        }

        public int Count
        {
            get { return entries.Count; }
        }

        public RDOAddressEntry Item(int index)
        {
            return entries[index - 1];
        }

        public RDOAddressEntry GetFirst()
        {
            cursor = 0;
            return GetNext();
        }

        public RDOAddressEntry GetNext()
        {
            return cursor < entries.Count ? entries[cursor++] : null;
        }

        public IEnumerator GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }

    /// <summary>
    /// A directory entry (&lt;entry&gt; or &lt;group&gt; with name, type (EX when absent), address, smtp,
    /// alias and mailbox (the file of the owner's mailbox) attributes, &lt;p&gt; properties and, for a
    /// group, &lt;member&gt; SMTP addresses), or a one-off entry.
    /// </summary>
    public class RDOAddressEntry
    {
        readonly RDOSession session;
        readonly XElement el;

        internal RDOAddressEntry(RDOSession session, XElement el)
            : this(session, (string)el.Attribute("type") ?? "EX", (string)el.Attribute("name") ?? "", (string)el.Attribute("address") ?? "", (string)el.Attribute("smtp") ?? "")
        {
            this.el = el;
            Alias = (string)el.Attribute("alias") ?? "";
            MailboxPath = (string)el.Attribute("mailbox");
        }

        internal RDOAddressEntry(RDOSession session, string type, string name, string address, string smtpAddress)
        {
            this.session = session;
            Type = type;
            Name = name;
            Address = address;
            SMTPAddress = smtpAddress;
            Alias = "";
        }

        internal string MailboxPath { get; private set; }

        public string Type { get; private set; }

        public string Name { get; private set; }

        public string Address { get; private set; }

        public string SMTPAddress { get; private set; }

        public string Alias { get; private set; }

        public string EntryID
        {
            get { return string.Concat(Encoding.UTF8.GetBytes(Type + ":" + Address).Select(b => b.ToString("X2"))); }
        }

        /// <summary>A property of a directory entry by name (e.g. its proxy addresses); null when it has none.</summary>
        public dynamic this[string propName]
        {
            get { return el == null ? null : Props.Get(el, propName); }
        }

        /// <summary>A group's members (an address not in the directory is a one-off entry); null for anything else.</summary>
        public RDOAddressEntries Members
        {
            get
            {
                if (el == null || el.Name != "group")
                {
                    return null;
                }
                List<RDOAddressEntry> directory = new RDOAddressBook(session).Directory();
                return new RDOAddressEntries(el.Elements("member")
                    .Select(m => directory.FirstOrDefault(e => string.Equals(e.SMTPAddress, m.Value, StringComparison.OrdinalIgnoreCase))
                        ?? new RDOAddressEntry(session, "SMTP", m.Value, m.Value, m.Value)).ToList());
            }
        }
    }

    /// <summary>A store's autocomplete list, 1-based; changes are written by Save.</summary>
    public class RDONicknames
    {
        readonly RDOSession session;
        readonly RDOStore store;
        readonly List<XElement> list;

        internal RDONicknames(RDOSession session, RDOStore store)
        {
            this.session = session;
            this.store = store;
            list = store.File.Root.Elements("nick").Select(n => new XElement(n)).ToList();
        }

        public int Count
        {
            get { return list.Count; }
        }

        [IndexerName("Index")]
        public RDONickName this[int index]
        {
            get { return new RDONickName(session, list[index - 1]); }
        }

        public RDONickName Item(int index)
        {
            return this[index];
        }

        public IEnumerator GetEnumerator()
        {
            return list.Select(n => new RDONickName(session, n)).ToList().GetEnumerator();
        }

        public RDONickName Add(RDOAddressEntry entry)
        {
            return Add(entry.Name, entry.Address, entry.SMTPAddress, entry.Type, entry.Name);
        }

        /// <summary>Adds "Name &lt;address&gt;" or a bare address as an SMTP entry.</summary>
        public RDONickName Add(string entry)
        {
            int open = entry.IndexOf('<'), close = entry.LastIndexOf('>');
            string address = open >= 0 && close > open ? entry.Substring(open + 1, close - open - 1).Trim() : entry.Trim();
            string name = open > 0 ? entry.Substring(0, open).Trim() : address;
            return Add(name, address, address, "SMTP", entry);
        }

        RDONickName Add(string name, string address, string smtpAddress, string type, string displayAs)
        {
            XElement nick = new XElement("nick", new XAttribute("name", name), new XAttribute("address", address),
                new XAttribute("smtp", smtpAddress), new XAttribute("type", type), new XAttribute("display", displayAs));
            list.Add(nick);
            return new RDONickName(session, nick);
        }

        public void Remove(int index)
        {
            list.RemoveAt(index - 1);
        }

        public void Clear()
        {
            list.Clear();
        }

        public void Save()
        {
            store.File.Root.Elements("nick").Remove();
            store.File.Root.Add(list.Select(n => new XElement(n)));
            store.File.Save();
        }
    }

    /// <summary>An autocomplete entry: &lt;nick name address smtp type display&gt;.</summary>
    public class RDONickName
    {
        readonly RDOSession session;
        readonly XElement el;

        internal RDONickName(RDOSession session, XElement el)
        {
            this.session = session;
            this.el = el;
        }

        string Attribute(string name)
        {
            return (string)el.Attribute(name) ?? "";
        }

        public string Name
        {
            get { return Attribute("name"); }
        }

        public string Address
        {
            get { return Attribute("address"); }
        }

        public string SMTPAddress
        {
            get { return Attribute("smtp"); }
        }

        public string AddressType
        {
            get { return Attribute("type"); }
        }

        public string DisplayAs
        {
            get { return Attribute("display"); }
        }

        /// <summary>The directory entry with this address or SMTP address, else a one-off entry.</summary>
        public RDOAddressEntry GetAddressEntry()
        {
            return new RDOAddressBook(session).Directory().FirstOrDefault(e => string.Equals(e.Address, Address, StringComparison.OrdinalIgnoreCase)
                    || SMTPAddress != "" && string.Equals(e.SMTPAddress, SMTPAddress, StringComparison.OrdinalIgnoreCase))
                ?? new RDOAddressEntry(session, AddressType, Name, Address, SMTPAddress);
        }
    }
}
