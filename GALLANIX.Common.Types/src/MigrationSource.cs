/*
 * Holds the settings for migrating one source domain: mail hoster and registrar details and
 * credentials, automation flags, and switches for what to migrate and create. The domain is
 * normalized to trimmed lower case when set and again when read. RecommendedOnMicrosoftDomain
 * derives a short name from it. The constructor sets defaults that turn on mail migration,
 * creating the domain at the destination and full DNS service, and turn the other flags off.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class MigrationSource
    {
        /// <summary>
        /// Null until Domain is set. Reading Domain before then, or assigning null, throws because
        /// ToLower is called on null.
        /// </summary>
        private string _sDomain;
        public Guid? MigrationSourceID { get; set; }

        public string Domain
        {
            get
            {
                return _sDomain.ToLower().Trim();
            }
            set
            {
                _sDomain = value.ToLower().Trim();
            }
        }

        public Guid? MailHosterCrmId { get; set; }
        public string CustomerSuppliedMailHoster { get; set; }
        public string CustomerSuppliedMailHosterUrl { get; set; }

        public string MailHosterName { get; set; }
        public string MailHosterSeedEmail { get; set; }
        public string MailHosterSeedEmailUsername { get; set; }
        public string MailHosterSeedEmailPassword { get; set; }
        public string MailHosterAdminUsername { get; set; }
        public string MailHosterAdminPassword { get; set; }
        public EmailProtocol MailHosterProtocol { get; set; }
        public string MailHosterServerUri { get; set; }
        public int MailHosterServerPort { get; set; }

        public string DiscoveredAutodiscoverUrl { get; set; }

        public bool MailHosterFoundInCrm { get; set; }
        public bool MailHosterHasAutomationScript { get; set; }
        public string MailHosterAutomationScriptName { get; set; }

        public bool MailHosterSupportsExchange { get; set; }
        public bool MailHosterSupportsExchangeExclusively { get; set; }
        public Guid? RegistrarCrmId { get; set; }
        public string CustomerSuppliedRegistrar { get; set; }
        public string CustomerSuppliedRegistrarUrl { get; set; }
        public string RegistrarName { get; set; }
        public string RegistrarUsername { get; set; }
        public string RegistrarPassword { get; set; }
        public bool RegistrarRequestLoginURL { get; set; }
        public bool RegistrarHasAutomationScript { get; set; }
        public string RegistrarAutomationScriptName { get; set; }
        public string VerifyRegistrarRequestId { get; set; }
        /// <summary>
        /// Nullable, so null stays distinct from false; the constructor starts it at null.
        /// </summary>
        public bool? RegistrarCredsVerified { get; set; }
        public bool AllowDnsFullService { get; set; }
        public bool IsSSI { get; set; }

        public bool MigrateMail { get; set; }
        public bool MigrateWebsite { get; set; }
        public bool CreateDomainAtDestination { get; set; }

        /// <summary>
        /// Takes the text before the first dot and removes hyphens. For "my-shop.example.com" the
        /// first dot is at 7, giving "my-shop" and then "myshop". With no dot, or a dot at position
        /// 0, the whole domain is returned with its hyphens kept.
        /// </summary>
        public string RecommendedOnMicrosoftDomain
        {
            get
            {
                if (Domain.IndexOf('.') > 0)
                    return Domain.Substring(0, Domain.IndexOf('.')).Replace("-", "");
                else
                    return Domain;
            }
        }

        /// <summary>
        /// MailHosterServerPort is not set here, so it stays 0. Text fields, including Domain, stay
        /// null.
        /// </summary>
        public MigrationSource()
        {
            MailHosterProtocol = EmailProtocol.Unknown;
            MailHosterFoundInCrm = false;
            MailHosterHasAutomationScript = false;
            MailHosterSupportsExchange = false;
            MailHosterSupportsExchangeExclusively = false;
            RegistrarRequestLoginURL = false;
            RegistrarHasAutomationScript = false;
            RegistrarCredsVerified = null;
            AllowDnsFullService = true;

            MigrateMail = true;
            MigrateWebsite = false;
            CreateDomainAtDestination = true;
        }
    }
}
