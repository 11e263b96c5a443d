// Stand-in for RDOStores and the store kinds (RDOStore, RDOPstStore, RDOExchangeStore,
// RDOExchangeMailboxStore, RDOExchangePublicFoldersStore) of the Redemption COM library, written
// from the engine's calls. A store is a registry key of the profile (Kind, Name, Path, ...) and its
// content is the file at Path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Redemption
{
    /// <summary>The stores of the session's profile, 1-based.</summary>
    public class RDOStores
    {
        readonly RDOSession session;

        internal RDOStores(RDOSession session)
        {
            this.session = session;
        }

        public int Count
        {
            get { return session.StoreList.Count; }
        }

        [IndexerName("Index")]
        public RDOStore this[int index]
        {
            get { return session.StoreList[index - 1]; }
        }

        public RDOStore Item(int index)
        {
            return this[index];
        }

        public IEnumerator GetEnumerator()
        {
            return session.StoreList.ToList().GetEnumerator();
        }

        /// <summary>The store named by the profile's DefaultStore value, or null.</summary>
        public RDOStore DefaultStore
        {
            get
            {
                string key = OutlookRegistry.Get(session.ProfilePath, "DefaultStore") as string;
                return session.StoreList.FirstOrDefault(s => s.Key == key);
            }
        }

        /// <summary>Adds the PST file at path to the profile, creating the file when there is none (format 1 is Unicode).</summary>
        public RDOPstStore AddPSTStore(string path, int format, string displayName)
        {
            StoreFile.Open(path, true);
            return (RDOPstStore)session.AddStore(format == 1 ? TxStoreKind.skPstUnicode : TxStoreKind.skPstAnsi, displayName, path, null);
        }

        /// <summary>Adds the mailbox of the directory entry with this SMTP address to the profile.</summary>
        public RDOExchangeMailboxStore AddDelegateExchangeMailBoxStore(string smtpAddress)
        {
            RDOAddressEntry owner = session.AddressBook.Directory()
                .FirstOrDefault(e => e.MailboxPath != null && string.Equals(e.SMTPAddress, smtpAddress, StringComparison.OrdinalIgnoreCase))
                ?? throw Mapi.Error("MAPI_E_NOT_FOUND", "There is no mailbox for '" + smtpAddress + "' in the address book");
            return (RDOExchangeMailboxStore)session.AddStore(TxStoreKind.skDelegateExchangeMailbox, owner.Name, owner.MailboxPath, smtpAddress);
        }
    }

    public class RDOStore
    {
        internal RDOSession session;
        internal string Key;
        internal string FilePath;
        StoreFile file;

        internal static RDOStore Open(RDOSession session, string key)
        {
            string keyPath = session.ProfilePath + @"\Stores\" + key;
            TxStoreKind kind = (TxStoreKind)Enum.Parse(typeof(TxStoreKind), OutlookRegistry.Get(keyPath, "Kind") as string ?? "skUnknown");
            RDOStore store;
            switch (kind)
            {
                case TxStoreKind.skPrimaryExchangeMailbox:
                case TxStoreKind.skDelegateExchangeMailbox:
                case TxStoreKind.skEAS:
                    store = new RDOExchangeMailboxStore();
                    break;
                case TxStoreKind.skPublicFolders:
                    store = new RDOExchangePublicFoldersStore();
                    break;
                case TxStoreKind.skUnknown:
                    store = new RDOStore();
                    break;
                default:
                    store = new RDOPstStore();
                    break;
            }
            store.session = session;
            store.Key = key;
            store.StoreKind = kind;
            store.Name = OutlookRegistry.Get(keyPath, "Name") as string ?? "";
            store.FilePath = OutlookRegistry.Get(keyPath, "Path") as string;
            return store;
        }

        internal string KeyPath
        {
            get { return session.ProfilePath + @"\Stores\" + Key; }
        }

        internal object Setting(string name)
        {
            return OutlookRegistry.Get(KeyPath, name);
        }

        /// <summary>The store's file; a mailbox that has none yet starts empty, a missing PST is an error.</summary>
        internal StoreFile File
        {
            get
            {
                if (FilePath == null)
                {
                    throw Mapi.Error("MAPI_E_NOT_FOUND", "The store '" + Name + "' has no data file");
                }
                return file ?? (file = StoreFile.Open(FilePath, this is RDOExchangeStore));
            }
        }

        internal RDOFolder Folder(XElement folder, string what)
        {
            return new RDOFolder2(this, folder ?? throw Mapi.Error("MAPI_E_NOT_FOUND", "The store '" + Name + "' has no " + what));
        }

        public string Name { get; private set; }

        public TxStoreKind StoreKind { get; private set; }

        public string EntryID
        {
            get { return File.Id; }
        }

        public RDOFolder RootFolder
        {
            get { return Folder(File.Root.Element("folder"), "root folder"); }
        }

        public RDOFolder IPMRootFolder
        {
            get { return Folder(File.Root.Element("folder")?.Elements("folder").FirstOrDefault(f => (string)f.Attribute("ipm") == "true"), "IPM root folder"); }
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders folderType)
        {
            return Folder(File.Root.Descendants("folder").FirstOrDefault(f => (string)f.Attribute("default") == folderType.ToString()), "default folder " + folderType);
        }

        /// <summary>The account whose Store value names this store, or null.</summary>
        public RDOAccount StoreAccount
        {
            get { return session.AccountList().FirstOrDefault(a => a.Text("Store") == Key); }
        }

        /// <summary>Removes the store from the profile; its file stays.</summary>
        public void Remove()
        {
            session.RemoveStore(this);
        }
    }

    /// <summary>A store kept in a local file: PST, and the local data of IMAP, Hotmail and BCM stores.</summary>
    public class RDOPstStore : RDOStore
    {
        public string PstPath
        {
            get { return FilePath; }
        }

        public RDOCategories Categories
        {
            get { return new RDOCategories(this); }
        }

        public RDOQuickSteps QuickSteps
        {
            get { return new RDOQuickSteps(this); }
        }
    }

    public class RDOExchangeStore : RDOStore
    {
        public string ServerDN
        {
            get { return Setting("ServerDN") as string ?? ""; }
        }
    }

    public class RDOExchangeMailboxStore : RDOExchangeStore
    {
        /// <summary>The store's Cached value (1 or 0) in the profile.</summary>
        public bool IsCached
        {
            get { return Convert.ToInt32(Setting("Cached") ?? 0) != 0; }
            set { OutlookRegistry.Set(KeyPath, "Cached", value ? 1 : 0); }
        }

        /// <summary>The local file that holds the mailbox.</summary>
        public string OstPath
        {
            get { return FilePath; }
        }

        public RDOSession Session
        {
            get { return session; }
        }

        public RDOCategories Categories
        {
            get { return new RDOCategories(this); }
        }

        public RDOQuickSteps QuickSteps
        {
            get { return new RDOQuickSteps(this); }
        }

        public RDOCalendarOptions CalendarOptions
        {
            get { return new RDOCalendarOptions(this); }
        }

        public RDOJunkEmailOptions JunkEmailOptions
        {
            get { return new RDOJunkEmailOptions(this); }
        }

        public RDOOutOfOfficeAssistant OutOfOfficeAssistant
        {
            get { return new RDOOutOfOfficeAssistant(this); }
        }

        public void Save()
        {
            File.Save();
        }
    }

    public class RDOExchangePublicFoldersStore : RDOExchangeStore
    {
    }
}
