using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using Microsoft.Win32;
using Redemption;

namespace MigrationAssistant.Tests.MigrationEngine
{
    /// <summary>
    /// Makes what the engine's jobs read, where the Redemption stand-in reads it: Outlook's version,
    /// profiles in the registry (stubs/Redemption/MapiStandIn.cs), stores (PST files added through
    /// RDOStores.AddPSTStore, mailboxes by the registry layout), their items, rules, directory and
    /// autocomplete entries in the store files, and the client migration data where
    /// ClientOperations reads it. Dispose removes all of it and puts back what it replaced.
    /// </summary>
    public sealed class MapiTestData : IDisposable
    {
        public const string OutlookVersion = "16.0.17928.20114";
        const string VersionKey = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";

        /// <summary>The per-test folder of the store files.</summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "MapiTestData-" + Guid.NewGuid().ToString("N"));
        readonly string outlookKey;
        readonly object previousVersion;
        readonly object previousDefaultProfile;
        readonly List<string> profiles = new List<string>();

        /// <summary>Writes the Outlook version (VersionToReport) that the stand-in and the engine read.</summary>
        public MapiTestData(string version = OutlookVersion)
        {
            Directory.CreateDirectory(Folder);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VersionKey))
            {
                previousVersion = key.GetValue("VersionToReport");
                key.SetValue("VersionToReport", version);
            }
            outlookKey = @"Software\Microsoft\Office\" + version.Split('.')[0] + @".0\Outlook";
            previousDefaultProfile = Registry.CurrentUser.CreateSubKey(outlookKey).GetValue("DefaultProfile");
        }

        /// <summary>Creates an empty profile (Profiles\&lt;name&gt;, its default value the name), the default one when asked.</summary>
        public void CreateProfile(string name, bool makeDefault = false)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileKey(name)))
                key.SetValue("", name);
            profiles.Add(name);
            if (makeDefault)
                SetDefaultProfile(name);
        }

        public void SetDefaultProfile(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(outlookKey))
                key.SetValue("DefaultProfile", name);
        }

        /// <summary>Adds a Unicode PST store, through a session on the profile; returns the file's path.</summary>
        public string AddPstStore(string profile, string storeName, bool makeDefault = true)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".pst");
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.Logon(profile);
            session.Stores.AddPSTStore(path, 1, storeName);
            session.Logoff();
            if (makeDefault)
                SetDefaultStore(profile, StoreKeys(profile).Last());
            return path;
        }

        /// <summary>Adds a store of the given kind (a primary Exchange mailbox by default) by the registry layout; returns its file's path.</summary>
        public string AddStore(string profile, string storeName, string smtpAddress, TxStoreKind kind = TxStoreKind.skPrimaryExchangeMailbox, bool makeDefault = true, bool cached = true)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".ost");
            string store = (StoreKeys(profile).Select(int.Parse).DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileKey(profile) + @"\Stores\" + store))
            {
                key.SetValue("Kind", kind.ToString());
                key.SetValue("Name", storeName);
                key.SetValue("Path", path);
                key.SetValue("SMTPAddress", smtpAddress ?? "");
                key.SetValue("Cached", cached ? 1 : 0);
            }
            if (makeDefault)
                SetDefaultStore(profile, store);
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.Logon(profile);
            if (session.Stores[session.Stores.Count] is RDOExchangeStore mailbox)
                _ = mailbox.EntryID; // the stand-in makes a mailbox's file, with the default folders, when it is first opened
            session.Logoff();
            return path;
        }

        /// <summary>
        /// Adds an account (Accounts\&lt;n&gt;) whose Store value names the store of that name; values
        /// are settings by member name or MAPI properties by hex tag, e.g. ("0016001F", "Work").
        /// </summary>
        public void AddAccount(string profile, rdoAccountType type, string name, string storeName, params (string Name, object Value)[] values)
        {
            string account = (Registry.CurrentUser.CreateSubKey(ProfileKey(profile) + @"\Accounts").GetSubKeyNames().Length + 1).ToString(CultureInfo.InvariantCulture);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileKey(profile) + @"\Accounts\" + account))
            {
                key.SetValue("Type", type.ToString());
                key.SetValue("Name", name);
                key.SetValue("Store", StoreKeys(profile).FirstOrDefault(s => StoreValue(profile, s, "Name") == storeName) ?? "");
                foreach (var value in values)
                    key.SetValue(value.Name, value.Value);
            }
        }

        /// <summary>Adds an item of the class to a default folder of the store (hidden: the folder's hidden items).</summary>
        public void AddItem(string storePath, rdoDefaultFolders folder, string messageClass, bool hidden, params (string Name, object Value)[] properties)
        {
            EditStore(storePath, root => root.Descendants("folder").First(f => (string)f.Attribute("default") == folder.ToString())
                .Add(new XElement(hidden ? "hidden" : "item", new XAttribute("class", messageClass), properties.Select(p => Property(p.Name, p.Value)))));
        }

        /// <summary>Adds a mail to the store's Inbox, received at the given time.</summary>
        public void AddMail(string storePath, string subject, DateTime received, string body = "Hello")
        {
            AddItem(storePath, rdoDefaultFolders.olFolderInbox, "IPM.Note", false, ("Subject", subject), ("Body", body),
                ("ReceivedTime", received), ("SenderEmailAddress", "sender@example.com"), ("To", "owner@example.com"));
        }

        /// <summary>Adds an Inbox rule (a hidden IPM.Rule.Message item) with its name and state.</summary>
        public void AddRule(string storePath, string ruleName, int state = 1)
        {
            AddItem(storePath, rdoDefaultFolders.olFolderInbox, "IPM.Rule.Message", true, ("Subject", "Rule"), ("PR_RULE_MSG_NAME", ruleName), ("PR_RULE_STATE", state));
        }

        /// <summary>Adds autocomplete entries ("Name &lt;address&gt;" or an address) to the profile's default store, through the session.</summary>
        public void AddNicknames(string profile, params string[] entries)
        {
            RDOSession session = RedemptionLoader.new_RDOSession();
            session.Logon(profile);
            RDONicknames nicknames = session.GetNicknames();
            foreach (string entry in entries)
                nicknames.Add(entry);
            nicknames.Save();
            session.Logoff();
        }

        /// <summary>Adds a directory (GAL) entry to a mailbox's file, with its proxy addresses ("smtp:...").</summary>
        public void AddDirectoryEntry(string mailboxPath, string name, string smtpAddress, params string[] proxyAddresses)
        {
            EditStore(mailboxPath, root => root.Add(new XElement("entry", new XAttribute("name", name), new XAttribute("address", "/o=Org/cn=" + name),
                new XAttribute("smtp", smtpAddress), Property("http://schemas.microsoft.com/mapi/proptag/0x800F101E", proxyAddresses.Cast<object>().ToArray()))));
        }

        /// <summary>Adds a distribution group with its members' SMTP addresses to a mailbox's file.</summary>
        public void AddGroup(string mailboxPath, string name, string smtpAddress, params string[] members)
        {
            EditStore(mailboxPath, root => root.Add(new XElement("group", new XAttribute("name", name), new XAttribute("address", "/o=Org/cn=" + name),
                new XAttribute("smtp", smtpAddress), members.Select(m => new XElement("member", m)))));
        }

        /// <summary>
        /// The source of the jobs: a profile whose default store is a PST ("Personal Folders")
        /// holding two mails, an appointment, a contact, a task, a note and a rule, two autocomplete
        /// entries, and a POP3 account delivering to it with a new and a reply signature. Returns
        /// the PST's path.
        /// </summary>
        public string MakeSourceProfile(string name, bool makeDefault = true)
        {
            CreateProfile(name, makeDefault);
            string pst = AddPstStore(name, "Personal Folders");
            AddAccount(name, rdoAccountType.atPOP3, "Home Mail", "Personal Folders", ("SMTPAddress", "owner@example.com"),
                ("POP3_Server", "pop.example.com"), ("0016001F", "Work Signature"), ("0017001F", "Reply Signature"));
            DateTime now = DateTime.Now;
            AddMail(pst, "Quarterly report", now.AddDays(-2));
            AddMail(pst, "Old news", now.AddYears(-3));
            AddItem(pst, rdoDefaultFolders.olFolderCalendar, "IPM.Appointment", false, ("Subject", "Team meeting"), ("Start", now.AddDays(1)), ("End", now.AddDays(1).AddHours(1)));
            AddItem(pst, rdoDefaultFolders.olFolderContacts, "IPM.Contact", false, ("Subject", "Ann Lee"), ("FullName", "Ann Lee"), ("FirstName", "Ann"), ("LastName", "Lee"), ("Email1Address", "ann@example.com"));
            AddItem(pst, rdoDefaultFolders.olFolderTasks, "IPM.Task", false, ("Subject", "File taxes"), ("DueDate", now.AddDays(7)));
            AddItem(pst, rdoDefaultFolders.olFolderNotes, "IPM.StickyNote", false, ("Subject", "Call Bob"), ("Body", "Call Bob"));
            AddRule(pst, "Move newsletters");
            AddNicknames(name, "Ann Lee <ann@example.com>", "bob@example.com");
            return pst;
        }

        /// <summary>A destination profile whose default store is a cached primary Exchange mailbox of the address, with its Exchange account; returns the mailbox's path.</summary>
        public string MakeDestinationProfile(string name, string smtpAddress)
        {
            CreateProfile(name);
            string mailbox = AddStore(name, "Mailbox - " + smtpAddress, smtpAddress);
            AddAccount(name, rdoAccountType.atExchange, smtpAddress, "Mailbox - " + smtpAddress, ("SMTPAddress", smtpAddress));
            AddDirectoryEntry(mailbox, smtpAddress.Split('@')[0], smtpAddress);
            return mailbox;
        }

        /// <summary>
        /// Saves the client migration data as the program does (ClientOperations' file) with one
        /// store setting of the scopes, and returns it as the MAPI helper reloads it
        /// (RefreshClientMigrationDataInMemory); change sets anything else before the save.
        /// </summary>
        public ClientMigrationData SaveMigrationData(string sourceProfile, string sourceStore, string destinationProfile, string[] scopes, Action<ConfigurationSettings> change = null)
        {
            var data = new ClientMigrationData();
            ConfigurationSettings settings = data.MigrationSettings.ConfigurationSettings;
            settings.SourceProfileName = sourceProfile;
            settings.SourceStoreName = sourceStore;
            settings.ProfileName = destinationProfile;
            settings.EmailAddress365 = settings.UserName365 = "owner@contoso.onmicrosoft.com";
            settings.Password365 = "secret";
            var store = new MigrationStore { StoreID = sourceStore, Scopes = new MailboxScopeCollection() };
            store.Scopes.AddRange(scopes);
            settings.StoreSettings.Add(store);
            change?.Invoke(settings);
            data.SaveDataToFile();
            return ClientOperations.RefreshClientMigrationDataInMemory;
        }

        /// <summary>Deletes the profiles, the store files and the saved client data; puts back the version and default profile.</summary>
        public void Dispose()
        {
            foreach (string profile in profiles)
                Registry.CurrentUser.DeleteSubKeyTree(ProfileKey(profile), false);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(outlookKey))
            {
                if (previousDefaultProfile == null)
                    key.DeleteValue("DefaultProfile", false);
                else
                    key.SetValue("DefaultProfile", previousDefaultProfile);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(VersionKey))
            {
                if (previousVersion == null)
                    key.DeleteValue("VersionToReport", false);
                else
                    key.SetValue("VersionToReport", previousVersion);
            }
            foreach (string file in new[] { new ClientMigrationData().FileName, new EmailData().FileName })
                StorageHelper.DeleteDataFile(StorageHelper.GetUserAppDataFolder, file);
            _ = ClientOperations.RefreshClientMigrationDataInMemory;
            Directory.Delete(Folder, true);
        }

        string ProfileKey(string profile)
        {
            return outlookKey + @"\Profiles\" + profile;
        }

        string[] StoreKeys(string profile)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileKey(profile) + @"\Stores"))
                return key.GetSubKeyNames().OrderBy(int.Parse).ToArray();
        }

        string StoreValue(string profile, string store, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ProfileKey(profile) + @"\Stores\" + store))
                return key.GetValue(name) as string;
        }

        void SetDefaultStore(string profile, string store)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ProfileKey(profile)))
                key.SetValue("DefaultStore", store);
        }

        /// <summary>Changes a store's file.</summary>
        static void EditStore(string path, Action<XElement> change)
        {
            XElement root = XElement.Load(path);
            change(root);
            root.Save(path);
        }

        /// <summary>A property as the store files keep it (see Props in stubs/Redemption/MapiStandIn.cs).</summary>
        static XElement Property(string name, object value)
        {
            string type = value is int ? "int" : value is bool ? "bool" : value is DateTime ? "date" : value is double ? "double" : value is object[] ? "strings" : null;
            return new XElement("p", new XAttribute("n", name), type == null ? null : new XAttribute("t", type),
                value is object[] values ? (object)values.Select(v => new XElement("v", v))
                : value is DateTime date ? date.ToString("o", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
