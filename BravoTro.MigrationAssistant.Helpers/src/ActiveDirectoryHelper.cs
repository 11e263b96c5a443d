using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Text;

using BravoTro.MigrationAssistant.Helpers.Logging;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Asks the machine's Active Directory domain for the Exchange autodiscover service connection
    /// points (SCP), which Outlook on a domain PC tries before any other autodiscover address.
    /// </summary>
    public static class ActiveDirectoryHelper
    {
        // Keywords that mark an autodiscover SCP object.
        private const string ScpFilter = "(&(objectClass=serviceConnectionPoint)(|(keywords=67661d7F-8FC4-4fa7-BFAC-E1D7794C1F68)(keywords=77378F46-2C66-4aa9-A6A6-3E7A48B19596)))";

        /// <summary>
        /// True when this computer is joined to a domain, whose name is then put in domainName.
        /// </summary>
        public static bool isActiveDirectoryDomain(ref string domainName)
        {
            try
            {
                domainName = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().Name;
                return true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("This computer is not in an Active Directory domain or the domain can't be reached", ex, TraceEventType.Verbose);
                return false;
            }
        }

        /// <summary>
        /// The autodiscover addresses published in the domain's configuration. ldapServer may be
        /// null to ask the domain itself.
        /// </summary>
        public static List<string> GetSCPUrls(string ldapServer, string domain)
        {
            var urls = new List<string>();
            string root = string.IsNullOrEmpty(ldapServer) ? domain : ldapServer;
            using (var rootDSE = new DirectoryEntry(string.Format("LDAP://{0}/RootDSE", root)))
            {
                string configuration = (string)rootDSE.Properties["configurationNamingContext"].Value;
                using (var searchRoot = new DirectoryEntry(string.Format("LDAP://{0}/{1}", root, configuration)))
                using (var searcher = new DirectorySearcher(searchRoot, ScpFilter, new[] { "serviceBindingInformation" }))
                using (var results = searcher.FindAll())
                {
                    foreach (SearchResult result in results)
                    {
                        urls.AddRange(result.Properties["serviceBindingInformation"].Cast<object>().Select(u => u.ToString()));
                    }
                }
            }
            return urls;
        }

        /// <summary>
        /// Lists the domain's SCP addresses in scpUrls and sets isSCPadded to "Yes" when there are
        /// any. True when one of them points elsewhere than Office 365.
        /// </summary>
        public static bool checkForNonOffice365SCPUrls(string domain, ref string isSCPadded, ref List<string> scpUrls)
        {
            try
            {
                scpUrls = GetSCPUrls(null, domain);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception reading the SCP entries of domain '{0}'", domain), ex, TraceEventType.Warning);
            }
            isSCPadded = scpUrls.Count > 0 ? "Yes" : "No";
            return scpUrls.Any(u => !IsOffice365Url(u));
        }

        public static StringBuilder ListSCPUrls(List<string> scpUrls, string isSCPadded)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("Autodiscover SCP entries in the domain: {0}", isSCPadded));
            foreach (var url in scpUrls)
            {
                sb.AppendLine(string.Format("{0} {1}", url, IsOffice365Url(url) ? "(Office 365)" : "(not Office 365)"));
            }
            return sb;
        }

        public static string SCPUrlsToString(List<string> scpUrls, string isSCPadded)
        {
            return ListSCPUrls(scpUrls, isSCPadded).ToString();
        }

        private static bool IsOffice365Url(string url)
        {
            return url.IndexOf("outlook.com", StringComparison.OrdinalIgnoreCase) >= 0
                || url.IndexOf("office365.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
