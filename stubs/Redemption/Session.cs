// Stand-in for RedemptionLoader, RDOSession, RDOCredentials and RDOProfiles of the Redemption COM
// library, written from the engine's calls. A session logs on to a profile kept in the registry
// and opens the profile's stores from their files (MapiStandIn.cs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Redemption
{
    public static class RedemptionLoader
    {
        public static RDOSession new_RDOSession()
        {
            return new RDOSession();
        }
    }

    public class RDOSession
    {
        string profileName;
        List<RDOStore> stores;

        /// <summary>There is no server to wait for, so the timeout choice changes nothing.</summary>
        public bool MAPITimeoutShort
        {
            set { }
        }

        /// <summary>The MAPI session of a running Outlook; none runs here, so the object is only kept.</summary>
        public object MAPIOBJECT { get; set; }

        public RDOCredentials Credentials { get; } = new RDOCredentials();

        /// <summary>Outlook's version from the registry; throws when Outlook is not installed.</summary>
        public string OutlookVersion
        {
            get { return OutlookRegistry.Version(); }
        }

        public RDOProfiles Profiles
        {
            get { return new RDOProfiles(); }
        }

        /// <summary>Logs on to the named profile; throws when the registry holds no such profile.</summary>
        public void Logon(string profileName, params object[] options)
        {
            if (string.IsNullOrEmpty(profileName) || !OutlookRegistry.Exists(@"\Profiles\" + profileName))
            {
                throw Mapi.Error("MAPI_E_NOT_FOUND", "The profile '" + profileName + "' does not exist");
            }
            this.profileName = profileName;
            stores = null;
        }

        /// <summary>
        /// Logs on to the profile that holds the primary Exchange mailbox of the given address. The
        /// mailbox is a local file, so there is no server to check the password against.
        /// </summary>
        public void LogonExchangeMailbox(string userName, string password)
        {
            foreach (string profile in OutlookRegistry.ProfileNames())
            {
                foreach (string store in OutlookRegistry.SubKeys(@"\Profiles\" + profile + @"\Stores"))
                {
                    string path = @"\Profiles\" + profile + @"\Stores\" + store;
                    if (OutlookRegistry.Get(path, "Kind") as string == TxStoreKind.skPrimaryExchangeMailbox.ToString()
                        && string.Equals(OutlookRegistry.Get(path, "SMTPAddress") as string, userName, StringComparison.OrdinalIgnoreCase))
                    {
                        Logon(profile);
                        return;
                    }
                }
            }
            throw Mapi.Error("MAPI_E_LOGON_FAILED", "There is no mailbox for '" + userName + "'");
        }

        public void Logoff()
        {
            profileName = null;
            stores = null;
        }

        public string ProfileName
        {
            get { return profileName ?? throw Mapi.Error("MAPI_E_NOT_INITIALIZED", "The session is not logged on"); }
        }

        internal string ProfilePath
        {
            get { return @"\Profiles\" + ProfileName; }
        }

        internal List<RDOStore> StoreList
        {
            get { return stores ?? (stores = OutlookRegistry.SubKeys(ProfilePath + @"\Stores").Select(key => RDOStore.Open(this, key)).ToList()); }
        }

        internal List<RDOAccount> AccountList()
        {
            return OutlookRegistry.SubKeys(ProfilePath + @"\Accounts").Select(key => RDOAccount.Open(this, key)).ToList();
        }

        internal RDOStore DefaultStore
        {
            get { return Stores.DefaultStore ?? throw Mapi.Error("MAPI_E_NOT_FOUND", "The profile '" + ProfileName + "' has no default store"); }
        }

        /// <summary>Adds a store to the profile in the registry and to this session.</summary>
        internal RDOStore AddStore(TxStoreKind kind, string name, string path, string smtpAddress)
        {
            int number = StoreList.Select(s => int.TryParse(s.Key, out int n) ? n : 0).DefaultIfEmpty(0).Max() + 1;
            string key = number.ToString(CultureInfo.InvariantCulture);
            string keyPath = ProfilePath + @"\Stores\" + key;
            OutlookRegistry.Set(keyPath, "Kind", kind.ToString());
            OutlookRegistry.Set(keyPath, "Name", name);
            OutlookRegistry.Set(keyPath, "Path", path);
            OutlookRegistry.Set(keyPath, "SMTPAddress", smtpAddress);
            RDOStore store = RDOStore.Open(this, key);
            StoreList.Add(store);
            return store;
        }

        internal void RemoveStore(RDOStore store)
        {
            OutlookRegistry.Delete(store.KeyPath);
            StoreList.Remove(store);
        }

        public RDOStores Stores
        {
            get { return new RDOStores(this); }
        }

        public RDOAccounts Accounts
        {
            get { return new RDOAccounts(AccountList()); }
        }

        public RDOAddressBook AddressBook
        {
            get { return new RDOAddressBook(this); }
        }

        public RDOJunkEmailOptions JunkEmailOptions
        {
            get { return new RDOJunkEmailOptions(DefaultStore); }
        }

        public RDOFolder GetDefaultFolder(rdoDefaultFolders folderType)
        {
            return DefaultStore.GetDefaultFolder(folderType);
        }

        /// <summary>
        /// The autocomplete list kept in a store: the given store, the default store of the named
        /// profile, or this profile's default store.
        /// </summary>
        public RDONicknames GetNicknames(object source = null)
        {
            RDOStore store = source as RDOStore;
            if (store == null && source is string profile && profile != ProfileName)
            {
                RDOSession other = new RDOSession();
                other.Logon(profile);
                store = other.DefaultStore;
            }
            return new RDONicknames(this, store ?? DefaultStore);
        }

        public RDOAddressEntry GetAddressEntryFromID(string entryID, object flags)
        {
            return AddressBook.FromID(entryID);
        }

        /// <summary>Cached or online when the default store is an Exchange mailbox, disconnected otherwise.</summary>
        public rdoExchangeConnectionMode ExchangeConnectionMode
        {
            get
            {
                RDOExchangeMailboxStore mailbox = Stores.DefaultStore as RDOExchangeMailboxStore;
                return mailbox == null ? rdoExchangeConnectionMode.olDisconnected
                    : mailbox.IsCached ? rdoExchangeConnectionMode.olCachedConnectedFull : rdoExchangeConnectionMode.olOnline;
            }
        }
    }

    /// <summary>Credentials for servers; the stores here are local files, so nothing asks for them.</summary>
    public class RDOCredentials
    {
        public void Add(string serverMask, string userName, string password, params object[] options)
        {
        }
    }

    /// <summary>The profiles in the registry, 1-based, and the default one.</summary>
    public class RDOProfiles
    {
        public int Count
        {
            get { return OutlookRegistry.ProfileNames().Length; }
        }

        public string Item(int index)
        {
            return OutlookRegistry.ProfileNames()[index - 1];
        }

        public string DefaultProfileName
        {
            get { return OutlookRegistry.Get("", "DefaultProfile") as string; }
        }
    }
}
