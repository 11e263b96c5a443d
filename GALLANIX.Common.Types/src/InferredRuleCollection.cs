using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace GALLANIX.Common.Types
{
    [Serializable]
    [DataContract]
    public class InferredRuleCollection : IEmailRuleCollection
    {
        #region Construction
        /// <summary>
        /// Stored trimmed and lower-cased by the public constructor. Aliases and distribution
        /// groups test keys against it.
        /// </summary>
        [DataMember]
        public string Domain { get; protected set; }
        [DataMember]
        public ICollection<EmailAddress> FoundAddresses { get; protected set; }
        /// <summary>
        /// Guards writes to _rules and the grouping getters that read _rules.
        /// </summary>
        private object sLock = new object();
        /// <summary>
        /// Data contract deserialization skips constructors and field initializers, so without this
        /// the lock object would be null after a round trip.
        /// </summary>
        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            sLock = new object();
        }
        /// <summary>
        /// Keyed by primary address, using the default case-sensitive string comparison, so "A@x"
        /// and "a@x" are separate entries. Each list keeps its targets in insertion order,
        /// duplicates included.
        /// </summary>
        [DataMember]
        private Dictionary<string, List<string>> _rules = new Dictionary<string, List<string>>();

        private InferredRuleCollection() { }
        public InferredRuleCollection(string domain)
            : this(domain, null)
        { }
        /// <summary>
        /// Copies foundAddresses into a new list, so later changes to the caller's sequence have no
        /// effect. A null domain throws when Trim is called on it.
        /// </summary>
        public InferredRuleCollection(string domain, IEnumerable<EmailAddress> foundAddresses)
        {
            Domain = domain.Trim().ToLower();
            FoundAddresses = foundAddresses != null ? foundAddresses.ToList() : new List<EmailAddress>();
        }
        #endregion

        /// <summary>
        /// Stores only the Address strings, so the address types passed in are dropped. Types are
        /// assigned again when the getters classify the entries.
        /// </summary>
        public void AddRule(EmailAddress primaryEmailAddress, EmailAddress associatedEmailAddress)
        {
            AddRule(primaryEmailAddress.Address, associatedEmailAddress.Address );
        }

        /// <summary>
        /// Adding the same pair twice leaves two targets under the key. That moves a non-mailbox
        /// key in the domain from Aliases to DistributionGroups, and drops a mailbox key out of
        /// Forwards altogether.
        /// </summary>
        public void AddRule(string primaryEmailAddress, string associatedEmailAddress)
        {
            lock (sLock)
            {
                if (_rules.ContainsKey(primaryEmailAddress))
                    _rules[primaryEmailAddress].Add(associatedEmailAddress);
                else
                    _rules.Add(primaryEmailAddress, new List<string> { associatedEmailAddress });
            }
        }

        /// <summary>
        /// Returns the matching entry from Mailboxes, as decided by EmailAddress.Equals, or else a
        /// new address of the requested type. Mailboxes is rebuilt from FoundAddresses on every
        /// call, so each lookup scans the whole list.
        /// </summary>
        private EmailAddress FindOrCreateEmailAddress(string address, EmailAddress.EmailAddressType addressType = EmailAddress.EmailAddressType.Unknown)
        {
            var eTemplate = new EmailAddress(address, addressType);
            return Mailboxes.Where(a => a.Equals(eTemplate)).DefaultIfEmpty(eTemplate).First();
        }

        /// <summary>
        /// Shared addresses count as mailboxes, so keys that match them are treated as forwards
        /// rather than aliases.
        /// </summary>
        public override ICollection<EmailAddress> Mailboxes  { get { return FoundAddresses.Where(a => a.AddressType == EmailAddress.EmailAddressType.Mailbox || a.AddressType == EmailAddress.EmailAddressType.Shared).ToArray(); } }

        public override ICollection<EmailAddress> PublicFolders { get { return FoundAddresses.Where(a => a.AddressType == EmailAddress.EmailAddressType.PublicFolder).ToArray(); } }

        // Filters for records with key value in specified domain, and the list count == 1
        public override ICollection<Association<EmailAddress, EmailAddress>> Aliases { get { lock (sLock) { return _rules.Where(kv => !Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) && FindOrCreateEmailAddress(kv.Key).InDomain(Domain) && kv.Value.Count == 1)
                                                                                                               .Select(kv => new Association<EmailAddress, EmailAddress>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.Alias), FindOrCreateEmailAddress(kv.Value[0]))).ToArray(); } } }

        // Filters for records with list count == 1
        public override ICollection<Association<EmailAddress, EmailAddress>> Forwards { get { lock (sLock) { return _rules.Where(kv => Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) && kv.Value.Count == 1)
                                                                                                               .Select(kv => new Association<EmailAddress, EmailAddress>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.Mailbox), FindOrCreateEmailAddress(kv.Value[0]))).ToArray(); } } }

        // Filters for records with key value in specified domain, and the list count > 1
        public override ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups { get { lock (sLock) { return _rules.Where(kv => !Mailboxes.Contains(FindOrCreateEmailAddress(kv.Key)) && FindOrCreateEmailAddress(kv.Key).InDomain(Domain) && kv.Value.Count > 1)
                                                                                                               .Select(kv => new Association<EmailAddress, IList<EmailAddress>>(FindOrCreateEmailAddress(kv.Key, EmailAddress.EmailAddressType.DistributionList), kv.Value.Select(a => FindOrCreateEmailAddress(a)).ToList())).ToArray(); } } }
        /// <summary>
        /// Drawn only from FoundAddresses. Rule keys that fit no grouping do not appear here.
        /// </summary>
        public override ICollection<EmailAddress> Unknown { get { return FoundAddresses.Where(f => f.AddressType == EmailAddress.EmailAddressType.Unknown).ToArray(); } }
        /// <summary>
        /// Always empty, so it adds nothing to Count, and Print writes only its header.
        /// </summary>
        public override ICollection<EmailAddress> ResourceRooms { get { return new EmailAddress[0]; } }
    }
}
