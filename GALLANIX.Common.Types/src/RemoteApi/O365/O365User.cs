/*
 * Plain data shape for an online directory user. It covers identity and names, password settings,
 * licenses and alternate addresses, and location, phone and job details. Every member is a
 * settable property with no behaviour.
 */
using System;
using Microsoft.Online.Administration;

namespace GALLANIX.Common.Types.RemoteApi.O365 {
    public class O365User {
        public Guid ObjectId { get; set; }
        public string UserPrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }

        /// <summary>
        /// These are nullable so that an unset option stays distinguishable from an explicit false.
        /// </summary>
        public bool? ForceChangePassword { get; set; }
        public bool? PasswordNeverExpires { get; set; }
        public bool? StrongPasswordRequired { get; set; }
        public string Password { get; set; }

        public string[] LicenseAssignment { get; set; }
        /// <summary>
        /// Uses LicenseOption from Microsoft.Online.Administration, which ties this type to that
        /// library.
        /// </summary>
        public LicenseOption[] LicenseOption { get; set; }

        public string[] AlternateEmailAddresses { get; set; }

        public string UsageLocation { get; set; }
        public string PreferredLanguage { get; set; }
        public string Country { get; set; }
        public string State { get; set; }
        public string City { get; set; }
        public string StreetAddress { get; set; }

        public string PostalCode { get; set; }
        public string PhoneNumber { get; set; }
        public string MobilePhone { get; set; }
        public string Department { get; set; }
        public string Title { get; set; }
    }
}
