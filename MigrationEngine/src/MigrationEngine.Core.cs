/*
 * Builds a multi-line diagnostic text report for one profile service, listing its providers and
 * selected MAPI properties of each. The display name and service name are read first, each with
 * its own fallback. Services whose name starts with one of two address-book prefixes get only a
 * skip line. Every other service has its providers walked by index, and each provider's resource
 * type picks which property lines to write. Failures at the service, provider-index and property
 * levels are caught and written into the report as exception lines, so the text collected up to
 * that point is kept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Collections.Concurrent;
using ProfMan;

using Common;


using Redemption;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Utility Methods

        /// <summary>
        /// The returned string holds one line per entry. serverIsConnectionPoint only matters for
        /// providers that reach the default case, where it adds two more lines.
        /// </summary>
        private static string GetPropertyListOnProviders(ProfMan.Service service, bool serverIsConnectionPoint)
        {
            var sb = new StringBuilder();

            var name = "unidentified service";
            var sname = "unidentified service";
            // Each name is read in its own try, so if one getter throws, the other can still
            // succeed. A name whose getter throws is reported as "--".
            try {
                name = service.DisplayName;
            } catch (Exception) { name = "--"; }
            try {
                sname = service.ServiceName;
            } catch (Exception) { sname = "--"; }

            // Both sides are compared in upper case, so the prefix match ignores case. For
            // example, "Outlook Address Book" matches, and only the skip line is written.
            if (sname.ToUpper().StartsWith("OUTLOOK ADDRESS BOOK")) {
                sb.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", sname, name));
            }
            else if (sname.ToUpper().StartsWith("MOBILE ADDRESS BOOK")) {
                sb.AppendLine(string.Format("Skip providers for Exchange Service: '{0}' - '{1}'", sname, name));
            }
            else {
                // The header line is written before the providers are touched, so it stays in the
                // report even if the collection cannot be read.
                sb.AppendLine(string.Format("List providers for Exchange Service: '{0}' - '{1}'", sname, name));
                try {
                    // If getting the collection or its Count throws, the catch at the end writes a
                    // single line for the whole service and no provider lines.
                    Providers providers = service.Providers;
                    var providerCount = providers.Count;
                    // The collection is indexed from 1 through Count inclusive. A Count of 0
                    // writes no provider lines.
                    for (var j = 1; j <= providerCount; j++) {
                        // Each index has its own try, so a failure on one index writes "Exception
                        // on provider# j" and the loop moves on to the next index.
                        try {
                            IProvider provider = providers[j];
                            sb.AppendLine(string.Format("Provider {0} ({1})", provider.ResourceType, provider.DisplayName));
                            // By this point the provider header is already written. If a property
                            // read throws, the remaining lines for that provider are skipped and
                            // an exception line names the provider.
                            try {
                                // Resource type 33 writes four property lines, 35 writes one and
                                // 36 writes two. Any other value writes ten lines, or twelve when
                                // serverIsConnectionPoint is true.
                                switch (provider.ResourceType) {
                                    case 33:
                                        sb.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(provider, MAPITags.PR_DISPLAY_NAME)));
                                        sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_CONTENT_ID)));
                                        sb.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_SERVER)));
                                        sb.AppendLine(string.Format("PR_PROFILE_DISPLAYNAME_SET:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_DISPLAYNAME_SET)));
                                        break;
                                    case 35:
                                        sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_CONTENT_ID)));
                                        break;
                                    case 36:
                                        sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_CONTENT_ID)));
                                        sb.AppendLine(string.Format("PR_PROFILE_SERVER:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_SERVER)));
                                        break;
                                    default:
                                        sb.AppendLine(string.Format("PR_DISPLAY_NAME:{0}", GetProviderValue(provider, MAPITags.PR_DISPLAY_NAME)));
                                        sb.AppendLine(string.Format("PR_INTERNET_CONTENT_ID:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_CONTENT_ID)));
                                        sb.AppendLine(string.Format("PR_PROFILE_HOME_SERVER:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_HOME_SERVER)));
                                        sb.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_NAME:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_UNRESOLVED_NAME)));
                                        sb.AppendLine(string.Format("PR_PROFILE_UNRESOLVED_SERVER:{0}", GetProviderValue(provider, MAPITags.PR_PROFILE_UNRESOLVED_SERVER)));
                                        sb.AppendLine(string.Format("PR_ROH_PROXY_PRINCIPAL_NAME:{0}", GetProviderValue(provider, MAPITags.PR_ROH_PROXY_PRINCIPAL_NAME)));
                                        sb.AppendLine(string.Format("PR_ROH_PROXY_SERVER:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_MIME_HEADERS)));
                                        sb.AppendLine(string.Format("PR_ROH_PROXY_AUTH_SCHEME:{0}", GetProviderValue(provider, MAPITags.PR_ROH_PROXY_AUTH_SCHEME)));
                                        sb.AppendLine(string.Format("PR_ROH_FLAGS:{0}", GetProviderValue(provider, MAPITags.PR_ROH_FLAGS)));
                                        sb.AppendLine(string.Format("PR_PROFILE_CONFIG_FLAGS:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_CONVERSION_HINTS)));
                                        if (serverIsConnectionPoint) {
                                            sb.AppendLine(string.Format("PR_PROFILE_AUTH_PACKAGE:{0}", GetProviderValue(provider, MAPITags.PR_INTERNET_ADDRESS_CONVERSION)));
                                            sb.AppendLine(string.Format("PR_PROFILE_CONNECT_FLAGS:{0}", GetProviderValue(provider, MAPITags.PR_MAX_RECEIVED_HEADERS)));
                                        }
                                        break;
                                }
                            }
                            catch (Exception enpr) {
                                sb.AppendLine(string.Format("Exception on provider {0}: {1}", provider.DisplayName, enpr.Message));
                            }
                        }
                        catch (Exception enpe) {
                            sb.AppendLine(string.Format("Exception on provider# {0}: {1}", j, enpe.Message));
                        }
                    }
                }
                catch (Exception en) {
                    sb.AppendLine(string.Format("Exception accessing providers for Exchange Service: '{0}' - '{1}' : {2}", sname, name, en.Message));
                }
            }
            // The accumulated text is returned whether or not any step above recorded an
            // exception.
            return sb.ToString();
        }

        #endregion
    }
}
