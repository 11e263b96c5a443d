// Stand-in for RDOFolder, RDOFolder2, RDOFolders, RDOItems and MAPITable of the Redemption COM
// library, written from the engine's calls: folders and items are elements of the store's file,
// collections are 1-based, and copies are written to the destination store's file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Redemption
{
    public class RDOFolder
    {
        static readonly string[] itemTypes = { "IPM.NOTE", "IPM.APPOINTMENT", "IPM.CONTACT", "IPM.TASK", "IPM.ACTIVITY", "IPM.STICKYNOTE" };

        internal readonly RDOStore store;
        internal readonly XElement el;

        internal RDOFolder(RDOStore store, XElement el)
        {
            this.store = store;
            this.el = el;
        }

        public string Name
        {
            get { return (string)el.Attribute("name") ?? ""; }
        }

        public string EntryID
        {
            get { return (string)el.Attribute("id"); }
        }

        public string DefaultMessageClass
        {
            get { return (string)el.Attribute("class") ?? "IPM.Note"; }
        }

        /// <summary>The kind of item the folder holds, in Outlook's numbering (0 for mail).</summary>
        public int DefaultItemType
        {
            get { return Math.Max(0, Array.IndexOf(itemTypes, DefaultMessageClass.ToUpperInvariant())); }
        }

        public rdoFolderKind FolderKind
        {
            get { return (string)el.Attribute("kind") == "search" ? rdoFolderKind.fkSearch : rdoFolderKind.fkGeneric; }
        }

        public string Description
        {
            set
            {
                el.SetAttributeValue("description", value);
                store.File.Save();
            }
        }

        public RDOStore Store
        {
            get { return store; }
        }

        public RDOFolders Folders
        {
            get { return new RDOFolders(this, null); }
        }

        public RDOItems Items
        {
            get { return new RDOItems(this, "item", null); }
        }

        /// <summary>The folder's hidden items, such as the rules (IPM.Rule.Message) of an Inbox.</summary>
        public RDOItems HiddenItems
        {
            get { return new RDOItems(this, "hidden", null); }
        }

        /// <summary>Copies this folder, its items and subfolders into destination and returns the copy.</summary>
        public object CopyTo(RDOFolder destination)
        {
            destination.CheckNewName(Name);
            XElement copy = destination.store.File.Copy(el);
            destination.el.Add(copy);
            destination.store.File.Save();
            return new RDOFolder2(destination.store, copy);
        }

        internal void CheckNewName(string name)
        {
            if (el.Elements("folder").Any(f => string.Equals((string)f.Attribute("name"), name, StringComparison.OrdinalIgnoreCase)))
            {
                throw Mapi.Error("MAPI_E_COLLISION", "A folder named '" + name + "' already exists in '" + Name + "'");
            }
        }
    }

    public class RDOFolder2 : RDOFolder
    {
        internal RDOFolder2(RDOStore store, XElement el) : base(store, el)
        {
        }

        /// <summary>The subfolders as they are now; folders added later are not in the list.</summary>
        public RDOFolders GetAllChildFolders()
        {
            return new RDOFolders(this, el.Elements("folder").ToList());
        }
    }

    /// <summary>Subfolders, 1-based.</summary>
    public class RDOFolders
    {
        readonly RDOFolder parent;
        readonly List<XElement> fixedList;

        internal RDOFolders(RDOFolder parent, List<XElement> fixedList)
        {
            this.parent = parent;
            this.fixedList = fixedList;
        }

        List<XElement> List
        {
            get { return fixedList ?? parent.el.Elements("folder").ToList(); }
        }

        public int Count
        {
            get { return List.Count; }
        }

        [IndexerName("Index")]
        public RDOFolder this[int index]
        {
            get { return new RDOFolder2(parent.store, List[index - 1]); }
        }

        public RDOFolder Item(int index)
        {
            return this[index];
        }

        public IEnumerator GetEnumerator()
        {
            return List.Select(e => new RDOFolder2(parent.store, e)).GetEnumerator();
        }

        /// <summary>
        /// Adds a subfolder holding the items of the given default folder's kind (an rdoDefaultFolders
        /// value), or of the parent's kind when none is given; a name already there is an error.
        /// </summary>
        public RDOFolder Add(string name, object folderType = null)
        {
            parent.CheckNewName(name);
            string itemClass = folderType is rdoDefaultFolders type ? StoreFile.ClassOf(type) : parent.DefaultMessageClass;
            XElement folder = new XElement("folder", new XAttribute("id", parent.store.File.NewId()), new XAttribute("name", name), new XAttribute("class", itemClass));
            parent.el.Add(folder);
            parent.store.File.Save();
            return new RDOFolder2(parent.store, folder);
        }
    }

    /// <summary>The items (or hidden items) of a folder, or a restricted part of them; 1-based.</summary>
    public class RDOItems
    {
        static readonly IComparer<object> valueOrder = Comparer<object>.Create((a, b) =>
            a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1)
            : a.GetType() == b.GetType() && a is IComparable comparable ? comparable.CompareTo(b)
            : string.CompareOrdinal(Convert.ToString(a, CultureInfo.InvariantCulture), Convert.ToString(b, CultureInfo.InvariantCulture)));

        readonly RDOFolder folder;
        readonly string kind;
        readonly List<XElement> fixedList;
        string sortColumn;

        internal RDOItems(RDOFolder folder, string kind, List<XElement> fixedList)
        {
            this.folder = folder;
            this.kind = kind;
            this.fixedList = fixedList;
        }

        internal List<XElement> List
        {
            get
            {
                List<XElement> items = fixedList ?? folder.el.Elements(kind).ToList();
                return sortColumn == null ? items : items.OrderBy(e => RDOMail.Column(e, sortColumn), valueOrder).ToList();
            }
        }

        public int Count
        {
            get { return List.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return List.Select(e => RDOMail.Wrap(folder.store, e)).GetEnumerator();
        }

        public RDOMail GetFirst()
        {
            XElement first = List.FirstOrDefault();
            return first == null ? null : RDOMail.Wrap(folder.store, first);
        }

        public MAPITable MAPITable
        {
            get { return new MAPITable(this); }
        }

        /// <summary>The items that match a restriction such as "[ReceivedTime] > '2019-03-05' AND [Subject] LIKE 'Re:%'".</summary>
        public RDOItems Restrict(string filter)
        {
            Func<XElement, bool> test = Filter.Parse(filter);
            return new RDOItems(folder, kind, List.Where(test).ToList());
        }

        /// <summary>Orders the items by a column, ascending.</summary>
        public void Sort(string column)
        {
            sortColumn = column.Trim().Trim('[', ']');
        }

        /// <summary>A new item of the class in the folder; Save writes it.</summary>
        public RDOMail Add(string messageClass)
        {
            XElement item = new XElement(kind, new XAttribute("id", folder.store.File.NewId()), new XAttribute("class", messageClass));
            folder.el.Add(item);
            fixedList?.Add(item);
            return RDOMail.Wrap(folder.store, item);
        }

        /// <summary>Copies the items with these entry IDs into destination.</summary>
        public void CopyMultiple(string[] entryIDs, RDOFolder destination)
        {
            List<XElement> items = List;
            foreach (string entryID in entryIDs)
            {
                XElement item = items.FirstOrDefault(e => (string)e.Attribute("id") == entryID)
                    ?? throw Mapi.Error("MAPI_E_NOT_FOUND", "There is no item " + entryID + " in '" + folder.Name + "'");
                destination.el.Add(destination.store.File.Copy(item));
            }
            destination.store.File.Save();
        }
    }

    /// <summary>The items of an RDOItems seen as a table.</summary>
    public class MAPITable
    {
        readonly RDOItems items;

        internal MAPITable(RDOItems items)
        {
            this.items = items;
        }

        /// <summary>The columns to read; every column of an item can be read, so the choice changes nothing.</summary>
        public string Columns
        {
            set { }
        }

        public void Sort(string column)
        {
            items.Sort(column);
        }

        /// <summary>Runs "SELECT column, ... FROM Folder" over the items; returns an ADODB.Recordset.</summary>
        public object ExecSQL(string sql)
        {
            Match query = Regex.Match(sql, @"^\s*SELECT\s+(.+?)\s+FROM\s+Folder\s*$", RegexOptions.IgnoreCase);
            if (!query.Success)
            {
                throw new ArgumentException("Only SELECT columns FROM Folder can be run: " + sql);
            }
            string[] columns = query.Groups[1].Value.Split(',').Select(c => c.Trim().Trim('[', ']')).ToArray();
            return new ADODB.Recordset(items.List.Select(e => columns.Select(c => RDOMail.Column(e, c)).ToArray()).ToList());
        }
    }

    /// <summary>
    /// A restriction: comparisons "[Column] op 'value'" (op: = &lt;&gt; &lt; &lt;= &gt; &gt;= LIKE with %) joined by
    /// AND and OR, with parentheses. Values compare as dates, true/false or numbers when both sides
    /// read as such, else as text ignoring case; a missing true/false property counts as false.
    /// </summary>
    internal sealed class Filter
    {
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        readonly List<string> tokens;
        int next;

        Filter(string text)
        {
            tokens = Regex.Matches(text, @"\(|\)|\[[^\]]*\]|'(?:[^']|'')*'|<>|<=|>=|=|<|>|[^\s()\[\]'<>=]+").Cast<Match>().Select(m => m.Value).ToList();
        }

        internal static Func<XElement, bool> Parse(string text)
        {
            Filter filter = new Filter(text);
            Func<XElement, bool> test = filter.Or();
            if (filter.next != filter.tokens.Count)
            {
                throw new ArgumentException("The restriction cannot be read: " + text);
            }
            return test;
        }

        bool Take(string token)
        {
            if (next < tokens.Count && string.Equals(tokens[next], token, StringComparison.OrdinalIgnoreCase))
            {
                next++;
                return true;
            }
            return false;
        }

        string Read()
        {
            return next < tokens.Count ? tokens[next++] : throw new ArgumentException("The restriction ends too early");
        }

        Func<XElement, bool> Or()
        {
            Func<XElement, bool> left = And();
            while (Take("OR"))
            {
                Func<XElement, bool> a = left, b = And();
                left = e => a(e) || b(e);
            }
            return left;
        }

        Func<XElement, bool> And()
        {
            Func<XElement, bool> left = Term();
            while (Take("AND"))
            {
                Func<XElement, bool> a = left, b = Term();
                left = e => a(e) && b(e);
            }
            return left;
        }

        Func<XElement, bool> Term()
        {
            if (Take("("))
            {
                Func<XElement, bool> inner = Or();
                if (!Take(")"))
                {
                    throw new ArgumentException("The restriction lacks a ')'");
                }
                return inner;
            }
            string column = Read().Trim('[', ']'), op = Read().ToUpperInvariant(), literal = Read();
            if (literal.Length < 2 || literal[0] != '\'')
            {
                throw new ArgumentException("The restriction lacks a quoted value after [" + column + "]");
            }
            literal = literal.Substring(1, literal.Length - 2).Replace("''", "'");
            return e => Matches(RDOMail.Column(e, column), op, literal);
        }

        static bool Matches(object value, string op, string literal)
        {
            if (op == "LIKE")
            {
                return value != null && Regex.IsMatch(Convert.ToString(value, Invariant),
                    "^" + Regex.Escape(literal).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            int? order = Compare(value, literal);
            switch (op)
            {
                case "=": return order == 0;
                case "<>": return order != 0;
                case "<": return order < 0;
                case "<=": return order <= 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                default: throw new ArgumentException("Unknown operator " + op);
            }
        }

        static int? Compare(object value, string literal)
        {
            if (bool.TryParse(literal, out bool flag))
            {
                return (value != null && Convert.ToBoolean(value, Invariant)).CompareTo(flag);
            }
            if (value == null)
            {
                return null;
            }
            string text = Convert.ToString(value, Invariant);
            if (DateTime.TryParse(literal, Invariant, DateTimeStyles.None, out DateTime date)
                && (value is DateTime || DateTime.TryParse(text, Invariant, DateTimeStyles.None, out _)))
            {
                return Convert.ToDateTime(value, Invariant).CompareTo(date);
            }
            if (double.TryParse(literal, NumberStyles.Float, Invariant, out double number) && double.TryParse(text, NumberStyles.Float, Invariant, out double valueNumber))
            {
                return valueNumber.CompareTo(number);
            }
            return string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
        }
    }
}
