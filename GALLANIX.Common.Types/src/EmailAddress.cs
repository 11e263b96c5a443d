/*
 * Wraps one address string that is checked by a regular expression and stored trimmed, together
 * with a recipient kind that never takes part in comparisons. Local and Domain split the stored
 * text at its '@'. Equality and hashing both ignore case, so instances behave as expected as
 * dictionary keys or set members.
 */
using System;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace GALLANIX.Common.Types
{
    /// <summary>
    /// A validated SMTP address with the kind of recipient it names. Two addresses are equal when
    /// their address text matches, whatever their types.
    /// </summary>
    [Serializable]
    [DataContract]
    public class EmailAddress
    {
        public enum EmailAddressType { Unknown, Mailbox, Shared, PublicFolder, Alias, DistributionList, ResourceRoom }

        private static readonly Regex ValidAddress = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

        [DataMember]
        public string Address { get; private set; }

        [DataMember]
        public EmailAddressType AddressType { get; private set; }

        /// <summary>
        /// Validation allows only one '@', so IndexOf finds the only separator.
        /// </summary>
        public string Local { get { return Address.Substring(0, Address.IndexOf('@')); } }

        public string Domain { get { return Address.Substring(Address.IndexOf('@') + 1); } }

        public EmailAddress(string address)
            : this(address, EmailAddressType.Unknown)
        {
        }

        /// <summary>
        /// Throws ArgumentException when the text is not a valid address.
        /// </summary>
        public EmailAddress(string address, EmailAddressType addressType)
        {
            if (!IsValid(address))
                throw new ArgumentException(string.Format("'{0}' is not a valid email address", address), "address");
            Address = address.Trim();
            AddressType = addressType;
        }

        public static bool IsValid(string address)
        {
            return address != null && ValidAddress.IsMatch(address.Trim());
        }

        /// <summary>
        /// Only this side is lowercased. A domain of "Example.COM" matches the argument
        /// "example.com" but not "Example.com".
        /// </summary>
        public bool InDomain(string lowerCaseDomain)
        {
            return Domain.ToLower() == lowerCaseDomain;
        }

        public override bool Equals(object obj)
        {
            var other = obj as EmailAddress;
            // AddressType is ignored, so a Mailbox and an Alias with the same text, in any casing,
            // are equal.
            return other != null && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Uses the same case-insensitive comparer as Equals, so equal addresses always produce
            // equal hashes.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(Address);
        }

        public static bool operator ==(EmailAddress a, EmailAddress b)
        {
            // Two null references are equal; a null and a non-null reference are not.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(EmailAddress a, EmailAddress b)
        {
            return !(a == b);
        }

        public override string ToString()
        {
            return Address;
        }
    }
}
