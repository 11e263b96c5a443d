// Stand-in for the item kinds of the Redemption COM library (RDOMail, RDOAppointmentItem,
// RDOContactItem, RDOTaskItem, RDONoteItem), written from the engine's calls. An item is an element
// of its store's file; the kind follows its message class.
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Redemption
{
    public class RDOMail
    {
        internal RDOStore store;
        internal XElement el;

        internal static RDOMail Wrap(RDOStore store, XElement el)
        {
            string itemClass = ClassOf(el).ToUpperInvariant();
            Func<string, bool> isA = c => itemClass == c || itemClass.StartsWith(c + ".", StringComparison.Ordinal);
            RDOMail item = isA("IPM.APPOINTMENT") ? new RDOAppointmentItem()
                : isA("IPM.CONTACT") ? new RDOContactItem()
                : isA("IPM.TASK") ? new RDOTaskItem()
                : isA("IPM.STICKYNOTE") ? new RDONoteItem()
                : new RDOMail();
            item.store = store;
            item.el = el;
            return item;
        }

        static string ClassOf(XElement item)
        {
            return (string)item.Attribute("class") ?? "IPM.Note";
        }

        /// <summary>An item's value for a column of a table or restriction: EntryID, MessageClass, Size or a property.</summary>
        internal static object Column(XElement item, string name)
        {
            switch (name)
            {
                case "EntryID": return (string)item.Attribute("id");
                case "MessageClass": return ClassOf(item);
                case "Size": return SizeOf(item);
                default: return Props.Get(item, name);
            }
        }

        static int SizeOf(XElement item)
        {
            return Encoding.UTF8.GetByteCount(item.ToString(SaveOptions.DisableFormatting));
        }

        public string EntryID
        {
            get { return (string)el.Attribute("id"); }
        }

        public string MessageClass
        {
            get { return ClassOf(el); }
        }

        public string Subject
        {
            get { return Props.Text(el, "Subject"); }
        }

        public string Body
        {
            get { return Props.Text(el, "Body"); }
        }

        public string To
        {
            get { return Props.Text(el, "To"); }
        }

        public string SenderEmailAddress
        {
            get { return Props.Text(el, "SenderEmailAddress"); }
        }

        public DateTime ReceivedTime
        {
            get { return Props.Date(el, "ReceivedTime"); }
        }

        /// <summary>The size in bytes of the item as its store holds it.</summary>
        public int Size
        {
            get { return SizeOf(el); }
        }

        /// <summary>The values of the named properties (comma-separated), in an array that starts at 1.</summary>
        public Array GetProps(string propNames)
        {
            string[] names = propNames.Split(',');
            Array values = Array.CreateInstance(typeof(object), new[] { names.Length }, new[] { 1 });
            for (int i = 0; i < names.Length; i++)
            {
                values.SetValue(Props.Get(el, names[i].Trim()), i + 1);
            }
            return values;
        }

        /// <summary>Gives target this item's class and properties; target's Save writes them.</summary>
        public object CopyTo(RDOMail target)
        {
            target.el.Elements("p").Remove();
            target.el.Add(el.Elements("p").Select(p => new XElement(p)));
            target.el.SetAttributeValue("class", MessageClass);
            return target;
        }

        public void Save()
        {
            store.File.Save();
        }
    }

    public class RDOAppointmentItem : RDOMail
    {
        public DateTime Start
        {
            get { return Props.Date(el, "Start"); }
        }

        public DateTime End
        {
            get { return Props.Date(el, "End"); }
        }
    }

    public class RDOTaskItem : RDOMail
    {
        public DateTime DueDate
        {
            get { return Props.Date(el, "DueDate"); }
        }
    }

    public class RDONoteItem : RDOMail
    {
    }

    /// <summary>A contact; its Email1Address property also makes it an entry of the address book.</summary>
    public class RDOContactItem : RDOMail
    {
        public string FirstName
        {
            get { return Props.Text(el, "FirstName"); }
        }

        public string LastName
        {
            get { return Props.Text(el, "LastName"); }
        }

        public string FullName
        {
            get { return Props.Text(el, "FullName"); }
        }

        public string CompanyName
        {
            get { return Props.Text(el, "CompanyName"); }
        }

        public string BusinessAddress
        {
            get { return Props.Text(el, "BusinessAddress"); }
        }

        public string PrimaryTelephoneNumber
        {
            get { return Props.Text(el, "PrimaryTelephoneNumber"); }
        }
    }
}
