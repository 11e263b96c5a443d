/*
 * Sorts email addresses into separate sets by kind: mailboxes (including shared ones), public
 * folders, aliases, forwards, distribution groups, unknown addresses and resource rooms. AddSingle
 * reads an address's type and routes it to the matching Add method. Each Add method checks the
 * type and rejects duplicates by throwing ArgumentException, which TryAddSingle turns into a false
 * return. The read-only properties hand out the backing sets themselves.
 */
using System.Collections.Generic;
using System.Linq;

namespace GALLANIX.Common.Types
{
    [System.Serializable]
    public class ExplicitRuleCollection : IEmailRuleCollection
    {
        public void AddSingle(EmailAddress primaryAddress)
        {
            // The address's own type picks the target set, so a mistyped address lands in the
            // wrong category rather than failing.
            switch (primaryAddress.AddressType)
            {
                case EmailAddress.EmailAddressType.Mailbox:
                    AddMailbox(primaryAddress);
                    break;
                // Shared addresses share the mailbox set, because AddMailbox accepts both Mailbox
                // and Shared types.
                case EmailAddress.EmailAddressType.Shared:
                    AddMailbox(primaryAddress);
                    break;
                case EmailAddress.EmailAddressType.PublicFolder:
                    AddPublicFolder(primaryAddress);
                    break;
                case EmailAddress.EmailAddressType.Alias:
                    // An alias added this way has no target yet, so its associated value is null.
                    AddAlias(primaryAddress, null);
                    break;
                case EmailAddress.EmailAddressType.DistributionList:
                    // A fresh empty member list lets AddDistributionGroupMember fill the group
                    // later.
                    AddDistributionGroup(primaryAddress, new List<EmailAddress>());
                    break;
                case EmailAddress.EmailAddressType.Unknown:
                    AddUnknown(primaryAddress);
                    break;
                default:
                    // Any other type throws NotImplementedException, which TryAddSingle does not
                    // catch, so it still escapes that method.
                    throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// Returns false only for ArgumentException, meaning a type mismatch or a duplicate; any
        /// other exception still propagates.
        /// </summary>
        public bool TryAddSingle(EmailAddress primaryAddress)
        {
            try
            {
                AddSingle(primaryAddress);
                return true;
            }
            catch (System.ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Uniqueness is checked per set only, so one address can sit in several sets, for example
        /// as a mailbox and as the source of a forward.
        /// </summary>
        private readonly HashSet<EmailAddress> _mailboxes  = new HashSet<EmailAddress>();
        private readonly HashSet<EmailAddress> _publicfolders = new HashSet<EmailAddress>();
        /// <summary>
        /// Aliases and forwards are stored as pairs, with the collection's address first and its
        /// target second.
        /// </summary>
        private readonly HashSet<Association<EmailAddress, EmailAddress>> _aliases = new HashSet<Association<EmailAddress, EmailAddress>>();
        private readonly HashSet<Association<EmailAddress, EmailAddress>> _forwards = new HashSet<Association<EmailAddress, EmailAddress>>();
        private readonly HashSet<Association<EmailAddress, IList<EmailAddress>>> _distroGroups = new HashSet<Association<EmailAddress, IList<EmailAddress>>>();
        private readonly HashSet<EmailAddress> _unknown = new HashSet<EmailAddress>();
        private readonly HashSet<EmailAddress> _resourceRooms = new HashSet<EmailAddress>();


        public void AddMailbox(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Mailbox && primaryAddress.AddressType != EmailAddress.EmailAddressType.Shared)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");
                            
            if (_mailboxes.Contains(primaryAddress))
                throw new System.ArgumentException("Given mailbox is already in the collection");

            _mailboxes.Add(primaryAddress);
        }

        public void AddPublicFolder(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.PublicFolder)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");

            if (_publicfolders.Contains(primaryAddress))
                throw new System.ArgumentException("Given mailbox is already in the collection");

            _publicfolders.Add(primaryAddress);
        }

        public void AddAlias(EmailAddress primaryAddress, EmailAddress associatedAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Alias)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");

            // Alias uniqueness looks only at the alias address, so re-adding an alias with a
            // different target still throws.
            if (_aliases.Any(a => a.PrimaryValue == primaryAddress))
                throw new System.ArgumentException("Given alias is already in the collection");

            _aliases.Add(new Association<EmailAddress, EmailAddress>(primaryAddress, associatedAddress));
        }

        public void AddForward(EmailAddress primaryAddress, EmailAddress associatedAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Mailbox && primaryAddress.AddressType != EmailAddress.EmailAddressType.Shared)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");

            // Forward uniqueness uses the whole pair, so one mailbox can forward to many targets
            // but not twice to the same one.
            if (_forwards.Any(a => a.PrimaryValue == primaryAddress && a.AssociatedValue == associatedAddress))
                throw new System.ArgumentException("Given forward is already in the collection");

            _forwards.Add(new Association<EmailAddress, EmailAddress>(primaryAddress, associatedAddress));
        }

        public void AddDistributionGroup(EmailAddress primaryAddress, IList<EmailAddress> associatedAddresses)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.DistributionList)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");

            // A group is unique by its address alone, whatever member list comes with it.
            if (_distroGroups.Any(a => a.PrimaryValue == primaryAddress))
                throw new System.ArgumentException("Given distro group is already in the collection");

            _distroGroups.Add(new Association<EmailAddress, IList<EmailAddress>>(primaryAddress, associatedAddresses));
        }

        public void AddDistributionGroupMember(EmailAddress groupAddress, EmailAddress memberAddress)
        {
            // Single throws InvalidOperationException unless exactly one group matches, so the
            // group must be added first; this is not an ArgumentException.
            var group = _distroGroups.Where(g => g.PrimaryValue == groupAddress).Single();
            if (group.AssociatedValue.Contains(memberAddress))
                throw new System.ArgumentException("Given address is already a member of this distro group");

            // Changes the member list held in the stored association, so the change shows through
            // DistributionGroups.
            group.AssociatedValue.Add(memberAddress);

        }

        public void AddUnknown(EmailAddress primaryAddress)
        {
            if (primaryAddress.AddressType != EmailAddress.EmailAddressType.Unknown)
                throw new System.ArgumentException("Given address is not typed correctly", "primaryAddress");

            // No duplicate check is made, so HashSet.Add silently ignores a repeated unknown
            // address instead of throwing.
            _unknown.Add(primaryAddress);
        }

        /// <summary>
        /// No type check is made here, so any address type is accepted as a resource room.
        /// </summary>
        public void AddResourceRoom(EmailAddress primaryAddress)
        {
            if (_resourceRooms.Contains(primaryAddress))
                throw new System.ArgumentException("Given mailbox is already in the collection");

            _resourceRooms.Add(primaryAddress);
        }

        public bool RemoveSmtpAddress(EmailAddress primaryAddress)
        {
            // Only the mailbox set is searched; aliases, forwards or group memberships that refer
            // to the address stay in place. Returns false when it was not a mailbox.
            return _mailboxes.Remove(primaryAddress);
        }

        /// <summary>
        /// This and the other properties return the live backing set, so callers who add through it
        /// skip the type and duplicate checks above.
        /// </summary>
        public override ICollection<EmailAddress> Mailboxes
        {
            get { return _mailboxes; }
        }

        public override ICollection<EmailAddress> PublicFolders
        {
            get { return _publicfolders; }
        }

        public override ICollection<Association<EmailAddress, EmailAddress>> Aliases
        {
            get { return _aliases; }
        }

        public override ICollection<Association<EmailAddress, EmailAddress>> Forwards
        {
            get { return _forwards; }
        }

        public override ICollection<Association<EmailAddress, IList<EmailAddress>>> DistributionGroups
        {
            get { return _distroGroups; }
        }

        public override ICollection<EmailAddress> Unknown
        {
            get { return _unknown; }
        }

        public override ICollection<EmailAddress> ResourceRooms
        {
            get { return _resourceRooms; }
        }
    }
}
