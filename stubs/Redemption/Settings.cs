// Stand-in for the mailbox settings of the Redemption COM library (RDOCategories, RDOCategory,
// RDOQuickSteps, RDOQuickStep, RDOCalendarOptions, RDOJunkEmailOptions, Strings,
// RDOOutOfOfficeAssistant), written from the engine's calls. They are kept in the store's file:
// options as <p> properties of the store, categories as <category name color shortcut> and quick
// steps as <quickstep> elements with <p> properties.
using System.Collections;
using System.Linq;
using System.Xml.Linq;

namespace Redemption
{
    /// <summary>A store's categories; changes are written by the store's Save.</summary>
    public class RDOCategories
    {
        readonly XElement root;

        internal RDOCategories(RDOStore store)
        {
            root = store.File.Root;
        }

        public IEnumerator GetEnumerator()
        {
            return root.Elements("category").Select(c => new RDOCategory(c)).ToList().GetEnumerator();
        }

        /// <summary>Adds a category, or gives the one of that name the new color and shortcut.</summary>
        public RDOCategory Add(string name, int color, int shortcutKey)
        {
            XElement category = root.Elements("category").FirstOrDefault(c => (string)c.Attribute("name") == name);
            if (category == null)
            {
                root.Add(category = new XElement("category", new XAttribute("name", name)));
            }
            category.SetAttributeValue("color", color);
            category.SetAttributeValue("shortcut", shortcutKey);
            return new RDOCategory(category);
        }

        public RDOCategory DefaultCategory
        {
            get
            {
                string name = Props.Text(root, "DefaultCategory");
                return root.Elements("category").Where(c => (string)c.Attribute("name") == name).Select(c => new RDOCategory(c)).FirstOrDefault();
            }
            set { Props.Set(root, "DefaultCategory", value?.Name); }
        }
    }

    /// <summary>
    /// Name, Color and ShortcutKey can only be read here, while Redemption's RDOCategory, like
    /// Outlook's Category object, also lets each of them be set. To change a category's color or
    /// shortcut here, call RDOCategories.Add again with the same name.
    /// </summary>
    public class RDOCategory
    {
        readonly XElement el;

        internal RDOCategory(XElement el)
        {
            this.el = el;
        }

        public string Name
        {
            get { return (string)el.Attribute("name"); }
        }

        public int Color
        {
            get { return (int?)el.Attribute("color") ?? 0; }
        }

        public int ShortcutKey
        {
            get { return (int?)el.Attribute("shortcut") ?? 0; }
        }
    }

    public class RDOQuickSteps
    {
        readonly RDOStore store;

        internal RDOQuickSteps(RDOStore store)
        {
            this.store = store;
        }

        public IEnumerator GetEnumerator()
        {
            return store.File.Root.Elements("quickstep").Select(q => new RDOQuickStep(store, q)).ToList().GetEnumerator();
        }

        /// <summary>A new quick step of that name; its Save writes it.</summary>
        public RDOQuickStep Add(string name)
        {
            XElement quickStep = new XElement("quickstep");
            Props.Set(quickStep, "Name", name);
            store.File.Root.Add(quickStep);
            return new RDOQuickStep(store, quickStep);
        }
    }

    /// <summary>A quick step: Name, Builtin, Ordinal, Icon, Tooltip and AsXML properties.</summary>
    public class RDOQuickStep
    {
        readonly RDOStore store;
        readonly XElement el;

        internal RDOQuickStep(RDOStore store, XElement el)
        {
            this.store = store;
            this.el = el;
        }

        public string Name
        {
            get { return Props.Text(el, "Name"); }
        }

        public bool Builtin
        {
            get { return Props.Bool(el, "Builtin"); }
        }

        public int Ordinal
        {
            get { return Props.Int(el, "Ordinal"); }
            set { Props.Set(el, "Ordinal", value); }
        }

        public object Icon
        {
            get { return Props.Get(el, "Icon"); }
            set { Props.Set(el, "Icon", value); }
        }

        public string Tooltip
        {
            get { return Props.Text(el, "Tooltip"); }
            set { Props.Set(el, "Tooltip", value); }
        }

        public string AsXML
        {
            get { return Props.Text(el, "AsXML"); }
            set { Props.Set(el, "AsXML", value); }
        }

        public void Save()
        {
            store.File.Save();
        }
    }

    /// <summary>Calendar options of a mailbox; each change is written at once.</summary>
    public class RDOCalendarOptions
    {
        readonly StoreFile file;

        internal RDOCalendarOptions(RDOStore store)
        {
            file = store.File;
        }

        void Set(string name, object value)
        {
            Props.Set(file.Root, name, value);
            file.Save();
        }

        public bool AutoAccept
        {
            get { return Props.Bool(file.Root, "AutoAccept"); }
            set { Set("AutoAccept", value); }
        }

        public bool AutoDeclineConflict
        {
            get { return Props.Bool(file.Root, "AutoDeclineConflict"); }
            set { Set("AutoDeclineConflict", value); }
        }

        public bool AutoDeclineRecurring
        {
            get { return Props.Bool(file.Root, "AutoDeclineRecurring"); }
            set { Set("AutoDeclineRecurring", value); }
        }

        public int PublishMonths
        {
            get { return Props.Int(file.Root, "PublishMonths"); }
            set { Set("PublishMonths", value); }
        }
    }

    /// <summary>Junk e-mail options of a store; changes are written by Save.</summary>
    public class RDOJunkEmailOptions
    {
        readonly StoreFile file;

        internal RDOJunkEmailOptions(RDOStore store)
        {
            file = store.File;
        }

        public bool AddRecipientsToSafeSendersList
        {
            get { return Props.Bool(file.Root, "AddRecipientsToSafeSendersList"); }
            set { Props.Set(file.Root, "AddRecipientsToSafeSendersList", value); }
        }

        public bool IncludeContacts
        {
            get { return Props.Bool(file.Root, "IncludeContacts"); }
            set { Props.Set(file.Root, "IncludeContacts", value); }
        }

        public bool PermanentlyDelete
        {
            get { return Props.Bool(file.Root, "PermanentlyDelete"); }
            set { Props.Set(file.Root, "PermanentlyDelete", value); }
        }

        public bool PhishingEnableLinks
        {
            get { return Props.Bool(file.Root, "PhishingEnableLinks"); }
            set { Props.Set(file.Root, "PhishingEnableLinks", value); }
        }

        public bool PostmarkOutgoingMail
        {
            get { return Props.Bool(file.Root, "PostmarkOutgoingMail"); }
            set { Props.Set(file.Root, "PostmarkOutgoingMail", value); }
        }

        public rdoJunkMailProtectionLevel FilteringLevel
        {
            get { return (rdoJunkMailProtectionLevel)Props.Int(file.Root, "FilteringLevel"); }
            set { Props.Set(file.Root, "FilteringLevel", (int)value); }
        }

        public Strings BlockedSenders
        {
            get { return new Strings(file.Root, "BlockedSenders"); }
        }

        public Strings BlockedDomains
        {
            get { return new Strings(file.Root, "BlockedDomains"); }
        }

        public Strings BlockedEncodings
        {
            get { return new Strings(file.Root, "BlockedEncodings"); }
        }

        public Strings TrustedSenders
        {
            get { return new Strings(file.Root, "TrustedSenders"); }
        }

        public Strings TrustedContacts
        {
            get { return new Strings(file.Root, "TrustedContacts"); }
        }

        public Strings TrustedRecipients
        {
            get { return new Strings(file.Root, "TrustedRecipients"); }
        }

        public void Save()
        {
            file.Save();
        }
    }

    /// <summary>A list of strings kept as a strings property, 1-based.</summary>
    public class Strings
    {
        readonly XElement owner;
        readonly string name;

        internal Strings(XElement owner, string name)
        {
            this.owner = owner;
            this.name = name;
        }

        object[] Values
        {
            get { return Props.Get(owner, name) as object[] ?? new object[0]; }
        }

        public int Count
        {
            get { return Values.Length; }
        }

        public string Item(int index)
        {
            return (string)Values[index - 1];
        }

        public void Add(string value)
        {
            Props.Set(owner, name, Values.Concat(new object[] { value }).ToArray());
        }
    }

    /// <summary>Out-of-office state of a mailbox; each change is written at once.</summary>
    public class RDOOutOfOfficeAssistant
    {
        readonly StoreFile file;

        internal RDOOutOfOfficeAssistant(RDOStore store)
        {
            file = store.File;
        }

        public bool OutOfOffice
        {
            get { return Props.Bool(file.Root, "OutOfOffice"); }
            set
            {
                Props.Set(file.Root, "OutOfOffice", value);
                file.Save();
            }
        }

        public string OutOfOfficeText
        {
            get { return Props.Text(file.Root, "OutOfOfficeText"); }
            set
            {
                Props.Set(file.Root, "OutOfOfficeText", value);
                file.Save();
            }
        }
    }
}
