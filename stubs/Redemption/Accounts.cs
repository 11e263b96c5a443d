// Stand-in for RDOAccounts and the account kinds (RDOAccount, RDOPOP3Account, RDOIMAPAccount,
// RDOHTTPAccount, RDOLDAPAccount, RDOMAPIAccount) of the Redemption COM library, written from the
// engine's calls. An account is a registry key under the profile's Accounts key: Type (an
// rdoAccountType name), Name, Store (the key of its store under Stores), the settings its kind
// shows under their member names, and MAPI properties under their tag in hex (e.g. 0016001F).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Redemption
{
    /// <summary>The accounts of the profile, 1-based.</summary>
    public class RDOAccounts
    {
        readonly List<RDOAccount> list;

        internal RDOAccounts(List<RDOAccount> list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return list.Count; }
        }

        [IndexerName("Index")]
        public RDOAccount this[int index]
        {
            get { return list[index - 1]; }
        }

        public RDOAccount Item(int index)
        {
            return this[index];
        }

        public IEnumerator GetEnumerator()
        {
            return list.GetEnumerator();
        }
    }

    public class RDOAccount
    {
        readonly Dictionary<int, object> changes = new Dictionary<int, object>();
        internal RDOSession session;
        string key;

        internal static RDOAccount Open(RDOSession session, string key)
        {
            string typeName = OutlookRegistry.Get(session.ProfilePath + @"\Accounts\" + key, "Type") as string;
            rdoAccountType type = typeName == null ? rdoAccountType.atOther : (rdoAccountType)Enum.Parse(typeof(rdoAccountType), typeName);
            RDOAccount account;
            switch (type)
            {
                case rdoAccountType.atPOP3: account = new RDOPOP3Account(); break;
                case rdoAccountType.atIMAP: account = new RDOIMAPAccount(); break;
                case rdoAccountType.atHTTP: account = new RDOHTTPAccount(); break;
                case rdoAccountType.atLDAP: account = new RDOLDAPAccount(); break;
                case rdoAccountType.atMAPI: account = new RDOMAPIAccount(); break;
                default: account = new RDOAccount(); break;
            }
            account.session = session;
            account.key = key;
            account.AccountType = type;
            return account;
        }

        string KeyPath
        {
            get { return session.ProfilePath + @"\Accounts\" + key; }
        }

        internal string Text(string name)
        {
            return Convert.ToString(OutlookRegistry.Get(KeyPath, name), CultureInfo.InvariantCulture);
        }

        internal int Number(string name)
        {
            return Convert.ToInt32(OutlookRegistry.Get(KeyPath, name) ?? 0, CultureInfo.InvariantCulture);
        }

        /// <summary>The store this account delivers to or keeps its data in.</summary>
        internal RDOStore OwnStore
        {
            get { return session.StoreList.Find(s => s.Key == Text("Store")); }
        }

        public string Name
        {
            get { return Text("Name"); }
        }

        public int ID
        {
            get { return int.Parse(key, CultureInfo.InvariantCulture); }
        }

        public rdoAccountType AccountType { get; private set; }

        /// <summary>The kind's name without its prefix, e.g. "POP3".</summary>
        public string AccountTypeStr
        {
            get { return AccountType.ToString().Substring(2); }
        }

        /// <summary>A MAPI property of the account by tag; what is set is written by Save.</summary>
        public dynamic this[int propTag]
        {
            get { return changes.TryGetValue(propTag, out object value) ? value : OutlookRegistry.Get(KeyPath, propTag.ToString("X8", CultureInfo.InvariantCulture)); }
            set { changes[propTag] = value; }
        }

        /// <summary>The same properties as the account's indexer.</summary>
        public RDOAccount Fields
        {
            get { return this; }
        }

        public void Save()
        {
            foreach (KeyValuePair<int, object> change in changes)
            {
                OutlookRegistry.Set(KeyPath, change.Key.ToString("X8", CultureInfo.InvariantCulture), change.Value);
            }
            changes.Clear();
        }
    }

    public class RDOPOP3Account : RDOAccount
    {
        public RDOStore DeliverToStore { get { return OwnStore; } }
        public string POP3_Server { get { return Text("POP3_Server"); } }
        public int POP3_Port { get { return Number("POP3_Port"); } }
        public string POP3_UserName { get { return Text("POP3_UserName"); } }
        public string SMTPAddress { get { return Text("SMTPAddress"); } }
        public string SMTP_Server { get { return Text("SMTP_Server"); } }
        public int SMTP_Port { get { return Number("SMTP_Port"); } }
        public string UserName { get { return Text("UserName"); } }
    }

    public class RDOIMAPAccount : RDOAccount
    {
        public string IMAP_Server { get { return Text("IMAP_Server"); } }
        public int IMAP_Port { get { return Number("IMAP_Port"); } }
        public string IMAP_RootPath { get { return Text("IMAP_RootPath"); } }
        public string IMAP_UserName { get { return Text("IMAP_UserName"); } }
        public string SMTPAddress { get { return Text("SMTPAddress"); } }
        public string SMTP_Server { get { return Text("SMTP_Server"); } }
        public int SMTP_Port { get { return Number("SMTP_Port"); } }
        public string SMTP_UserName { get { return Text("SMTP_UserName"); } }
    }

    public class RDOHTTPAccount : RDOAccount
    {
        public RDOStore Store { get { return OwnStore; } }
        public string LoginName { get { return Text("LoginName"); } }
        public string Server { get { return Text("Server"); } }
        public string SMTPAddress { get { return Text("SMTPAddress"); } }
        public string UserName { get { return Text("UserName"); } }
        public bool UseSPA { get { return Number("UseSPA") != 0; } }
    }

    public class RDOLDAPAccount : RDOAccount
    {
        public string ServerName { get { return Text("ServerName"); } }
        public int Port { get { return Number("Port"); } }
        public string ServiceName { get { return Text("ServiceName"); } }
        public string UserName { get { return Text("UserName"); } }
        public bool UseSPA { get { return Number("UseSPA") != 0; } }
    }

    public class RDOMAPIAccount : RDOAccount
    {
    }
}
