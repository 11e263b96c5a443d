// Plain stand-in of the MAPI subsystem that the Redemption stand-in works on (no Outlook or MAPI runs
// here): profiles live in the registry where Outlook keeps them, and each store keeps its folders,
// items and settings in one XML file at the store's path (StoreFile below). Under
// HKCU\Software\Microsoft\Office\<major>.0\Outlook\Profiles\<profile>:
//   (default) = the profile's name as written, DefaultStore = the key of its default store;
//   Stores\<n>: Kind (a TxStoreKind name), Name, Path (the store's file), SMTPAddress (a mailbox's
//   owner), ServerDN, Cached (1 or 0);
//   Accounts\<n>: see Accounts.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Microsoft.Win32;

namespace Redemption
{
    /// <summary>Errors as MAPI reports them: a COMException whose text names the MAPI code.</summary>
    internal static class Mapi
    {
        internal static COMException Error(string code, string text)
        {
            return new COMException(text + " (" + code + ")");
        }
    }

    /// <summary>
    /// Outlook's registry: the version in HKLM, the profiles under
    /// HKCU\Software\Microsoft\Office\&lt;major&gt;.0\Outlook\Profiles, the default profile beside them.
    /// Paths given to these helpers are relative to the Outlook key, e.g. @"\Profiles\Outlook\Stores\1".
    /// </summary>
    internal static class OutlookRegistry
    {
        internal static string Version()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration"))
            {
                string version = key?.GetValue("VersionToReport") as string;
                if (string.IsNullOrEmpty(version))
                {
                    throw Mapi.Error("MAPI_E_NOT_INITIALIZED", "Outlook is not installed: there is no Outlook version in the registry");
                }
                return version;
            }
        }

        static string OutlookKey()
        {
            return @"Software\Microsoft\Office\" + Version().Split('.')[0] + @".0\Outlook";
        }

        internal static object Get(string path, string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OutlookKey() + path))
            {
                return key?.GetValue(name);
            }
        }

        /// <summary>Writes a value, creating the key; null deletes the value.</summary>
        internal static void Set(string path, string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(OutlookKey() + path))
            {
                if (value == null)
                {
                    key.DeleteValue(name, false);
                }
                else
                {
                    key.SetValue(name, value);
                }
            }
        }

        /// <summary>Names of the subkeys, numbered ones in number order, the others by name.</summary>
        internal static string[] SubKeys(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OutlookKey() + path))
            {
                return key == null ? new string[0] : key.GetSubKeyNames()
                    .OrderBy(n => int.TryParse(n, out int number) ? number : int.MaxValue).ThenBy(n => n, StringComparer.Ordinal).ToArray();
            }
        }

        /// <summary>
        /// The profiles' names. Mono's registry keeps key names in lower case, so a profile's name as
        /// written may be kept as its key's default value.
        /// </summary>
        internal static string[] ProfileNames()
        {
            return SubKeys(@"\Profiles").Select(key => Get(@"\Profiles\" + key, "") as string ?? key).ToArray();
        }

        internal static bool Exists(string path)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(OutlookKey() + path))
            {
                return key != null;
            }
        }

        internal static void Delete(string path)
        {
            Registry.CurrentUser.DeleteSubKeyTree(OutlookKey() + path, false);
        }
    }

    /// <summary>
    /// One store file: &lt;store id next&gt; holding the root &lt;folder&gt; (whose child with ipm="true" is the
    /// IPM root), store settings as &lt;p&gt;, and &lt;category&gt;, &lt;quickstep&gt;, &lt;nick&gt;, &lt;entry&gt; and
    /// &lt;group&gt; elements. A folder has name, class, default (an rdoDefaultFolders name), kind="search" and
    /// description attributes, and holds &lt;folder&gt;, &lt;item&gt; and &lt;hidden&gt; children; an item has a class
    /// attribute and &lt;p&gt; properties. Entry IDs are the store id followed by a number.
    /// </summary>
    internal sealed class StoreFile
    {
        static readonly Dictionary<string, StoreFile> open = new Dictionary<string, StoreFile>();

        static readonly string[][] defaultFolders =
        {
            new[] { "Inbox", "IPM.Note", "olFolderInbox" },
            new[] { "Outbox", "IPM.Note", null },
            new[] { "Sent Items", "IPM.Note", "olFolderSentMail" },
            new[] { "Deleted Items", "IPM.Note", "olFolderDeletedItems" },
            new[] { "Drafts", "IPM.Note", null },
            new[] { "Junk E-mail", "IPM.Note", null },
            new[] { "Calendar", "IPM.Appointment", "olFolderCalendar" },
            new[] { "Contacts", "IPM.Contact", "olFolderContacts" },
            new[] { "Tasks", "IPM.Task", "olFolderTasks" },
            new[] { "Notes", "IPM.StickyNote", "olFolderNotes" },
            new[] { "Journal", "IPM.Activity", "olFolderJournal" }
        };

        readonly string path;
        DateTime written;
        long length;

        internal readonly XElement Root;

        StoreFile(string path, XElement root)
        {
            this.path = path;
            Root = root;
        }

        internal string Id
        {
            get { return (string)Root.Attribute("id"); }
        }

        /// <summary>
        /// The sessions of this process share one tree per file; a file written by someone else since
        /// is read again. A missing file is created with the default folders when createIfMissing is
        /// set, and is an error otherwise. Folders and items written without an id get one.
        /// </summary>
        internal static StoreFile Open(string path, bool createIfMissing)
        {
            string fullPath = Path.GetFullPath(path);
            lock (open)
            {
                FileInfo info = new FileInfo(fullPath);
                StoreFile file;
                if (!info.Exists)
                {
                    if (!createIfMissing)
                    {
                        throw Mapi.Error("MAPI_E_NOT_FOUND", "The file " + path + " cannot be found.");
                    }
                    file = new StoreFile(fullPath, NewStore());
                }
                else if (open.TryGetValue(fullPath, out file) && file.written == info.LastWriteTimeUtc && file.length == info.Length)
                {
                    return file;
                }
                else
                {
                    file = new StoreFile(fullPath, XElement.Load(fullPath)) { written = info.LastWriteTimeUtc, length = info.Length };
                }
                if (!info.Exists | file.Number(file.Root, false))
                {
                    file.Save();
                }
                open[fullPath] = file;
                return file;
            }
        }

        internal void Save()
        {
            lock (open)
            {
                Root.Save(path);
                FileInfo info = new FileInfo(path);
                written = info.LastWriteTimeUtc;
                length = info.Length;
            }
        }

        internal string NewId()
        {
            int next = (int?)Root.Attribute("next") ?? 1;
            Root.SetAttributeValue("next", next + 1);
            return Id + next.ToString("X8", CultureInfo.InvariantCulture);
        }

        /// <summary>A copy of a folder tree or item for this store, under new entry IDs; a copied folder is no default folder.</summary>
        internal XElement Copy(XElement source)
        {
            XElement copy = new XElement(source);
            Number(copy, true);
            foreach (XElement folder in copy.DescendantsAndSelf("folder"))
            {
                folder.SetAttributeValue("default", null);
                folder.SetAttributeValue("ipm", null);
            }
            return copy;
        }

        bool Number(XElement tree, bool all)
        {
            bool changed = false;
            if (Id == null)
            {
                Root.SetAttributeValue("id", Guid.NewGuid().ToString("N").ToUpperInvariant());
                changed = true;
            }
            foreach (XElement e in tree.DescendantsAndSelf().Where(e => e.Name == "folder" || e.Name == "item" || e.Name == "hidden").ToList())
            {
                if (all || e.Attribute("id") == null)
                {
                    e.SetAttributeValue("id", NewId());
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>The item class of a default folder's kind, e.g. IPM.Appointment for olFolderCalendar.</summary>
        internal static string ClassOf(rdoDefaultFolders folderType)
        {
            return defaultFolders.First(f => f[2] == folderType.ToString())[1];
        }

        static XElement NewStore()
        {
            return new XElement("store",
                new XElement("folder", new XAttribute("name", ""),
                    new XElement("folder", new XAttribute("name", "Top of Information Store"), new XAttribute("class", "IPM.Note"), new XAttribute("ipm", "true"),
                        defaultFolders.Select(f => new XElement("folder", new XAttribute("name", f[0]), new XAttribute("class", f[1]),
                            f[2] == null ? null : new XAttribute("default", f[2]))))));
        }
    }

    /// <summary>
    /// Typed properties, kept as &lt;p n="name" t="type"&gt;value&lt;/p&gt; children: t is int, bool, date,
    /// double or strings (values in &lt;v&gt; children), and text when absent.
    /// </summary>
    internal static class Props
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        static XElement Find(XElement owner, string name)
        {
            return owner.Elements("p").FirstOrDefault(p => (string)p.Attribute("n") == name);
        }

        internal static object Get(XElement owner, string name)
        {
            XElement p = Find(owner, name);
            if (p == null)
            {
                return null;
            }
            switch ((string)p.Attribute("t"))
            {
                case "int": return int.Parse(p.Value, Invariant);
                case "bool": return bool.Parse(p.Value);
                case "date": return DateTime.Parse(p.Value, Invariant, DateTimeStyles.RoundtripKind);
                case "double": return double.Parse(p.Value, Invariant);
                case "strings": return p.Elements("v").Select(v => (object)v.Value).ToArray();
                default: return p.Value;
            }
        }

        /// <summary>Sets a property; null removes it.</summary>
        internal static void Set(XElement owner, string name, object value)
        {
            Find(owner, name)?.Remove();
            if (value == null)
            {
                return;
            }
            string type = value is int ? "int" : value is bool ? "bool" : value is DateTime ? "date" : value is double ? "double" : value is object[] ? "strings" : null;
            XElement p = new XElement("p", new XAttribute("n", name), type == null ? null : new XAttribute("t", type));
            if (value is object[] values)
            {
                p.Add(values.Select(v => new XElement("v", v)));
            }
            else
            {
                p.Add(value is DateTime date ? date.ToString("o", Invariant) : Convert.ToString(value, Invariant));
            }
            owner.Add(p);
        }

        internal static string Text(XElement owner, string name)
        {
            return Convert.ToString(Get(owner, name), Invariant);
        }

        internal static DateTime Date(XElement owner, string name)
        {
            object value = Get(owner, name);
            return value == null ? default(DateTime) : Convert.ToDateTime(value, Invariant);
        }

        internal static bool Bool(XElement owner, string name)
        {
            object value = Get(owner, name);
            return value != null && Convert.ToBoolean(value, Invariant);
        }

        internal static int Int(XElement owner, string name)
        {
            object value = Get(owner, name);
            return value == null ? 0 : Convert.ToInt32(value, Invariant);
        }
    }
}
