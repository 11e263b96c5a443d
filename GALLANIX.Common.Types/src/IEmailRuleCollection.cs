/*
 * Abstract base for seven groupings of email addresses: mailboxes, public folders, aliases,
 * forwards, distribution groups, unknown addresses and resource rooms. Subclasses supply the
 * groupings, and the base builds a total count and a plain-text listing from whatever they return.
 * Count and Print both skip any grouping that comes back null, so a subclass may leave a category
 * as null. Each getter is read twice in both methods, once for the null check and once for use, so
 * a getter that computes its result on every access does that work twice.
 */
using System;
using System.Collections.Generic;
using System.Text;
namespace GALLANIX.Common.Types
{
    [Serializable]
    public abstract class IEmailRuleCollection
    {
        public abstract ICollection<EmailAddress> Mailboxes { get; }
        public abstract ICollection<EmailAddress> PublicFolders { get; }
        public abstract ICollection<Association<EmailAddress, EmailAddress>> Aliases { get; }
        public abstract ICollection<Association<EmailAddress, EmailAddress>> Forwards { get; }
        public abstract ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups { get; }
        public abstract ICollection<EmailAddress> Unknown { get; }
        public abstract ICollection<EmailAddress> ResourceRooms { get; }

        /// <summary>
        /// Sums the sizes of the non-null groupings, and each association counts as one entry. For
        /// example, 2 mailboxes, null aliases and 1 distribution group with 3 members give 2 + 1 =
        /// 3.
        /// </summary>
        public int Count
        {
            get
            {
                int count = 0;
                if (Mailboxes != null) count += Mailboxes.Count;
                if (PublicFolders != null) count += PublicFolders.Count;
                if (Aliases != null) count += Aliases.Count;
                if (Forwards != null) count += Forwards.Count;
                if (DistributionGroups != null) count += DistributionGroups.Count;
                if (Unknown != null) count += Unknown.Count;
                if (ResourceRooms != null) count += ResourceRooms.Count;

                return count;
            }
        }

        /// <summary>
        /// Writes the groupings in a fixed order. Every section after the first starts with a blank
        /// line, so sections stay apart even when earlier ones are null. Aliases and forwards
        /// format the EmailAddress objects themselves rather than their Address, so their text
        /// depends on EmailAddress's string form. Each distribution group prints its own address
        /// and then each member indented by three spaces.
        /// </summary>
        public StringBuilder Print()
        {
            var sb = new StringBuilder();
            if (Mailboxes != null)
            {
                sb.AppendLine("----- MAILBOXES -----");
                foreach (var m in Mailboxes)
                    sb.AppendLine(m.Address);
            }

            if (PublicFolders != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- PUBLICFOLDERS -----");
                foreach (var m in PublicFolders)
                    sb.AppendLine(m.Address);
            }

            if (Aliases != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- ALIASES -----");
                foreach (var m in Aliases)
                    sb.AppendLine(string.Format("{0} ==> {1}", m.PrimaryValue, m.AssociatedValue));
            }

            if (Forwards != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- FORWARDS-----");
                foreach (var kv in Forwards)
                    sb.AppendLine(string.Format("{0} ==> {1}", kv.PrimaryValue, kv.AssociatedValue));
            }

            if (DistributionGroups != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- DISTRIBUTION GROUPS -----");
                foreach (var m in DistributionGroups)
                {
                    sb.AppendLine(m.PrimaryValue.Address);
                    foreach (var m2 in m.AssociatedValue)
                        sb.AppendLine("   " + m2.Address);
                }
            }

            if (ResourceRooms != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- RESOURCE ROOMS -----");
                foreach (var m in ResourceRooms)
                    sb.AppendLine(m.Address);
            }

            if (Unknown != null)
            {
                sb.AppendLine();
                sb.AppendLine("----- UNKNOWN-----");
                foreach (var u in Unknown)
                    sb.AppendLine(u.Address);
            }

            return sb;
        }

        /// <summary>
        /// Builds the text through Print on every call, so a subclass's current contents are shown.
        /// </summary>
        public override string ToString()
        {
            return Print().ToString();
        }

        /// <summary>
        /// Protected, so only subclasses can create instances.
        /// </summary>
        protected IEmailRuleCollection() { }
    }
}
