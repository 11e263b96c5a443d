/*
 * Sets up and checks an Outlook MAPI profile for an Office 365 mailbox through the ProfMan and
 * Redemption COM wrappers. ConfigurePre2016Profile writes profile-wide values into the global
 * section and finds or adds an MSEMS service. It then fills a property bag with server, address
 * and proxy values, walks the service's providers to stamp per-provider values and queue unwanted
 * ones, and hands the bag to the service's Configure call with no UI. Separately, OpenNewProfile
 * shows that a profile opens by logging on and straight off with an RDO session, retrying once
 * after two specific MAPI errors. Both methods log through ClientAppLogging, and the configure
 * step also reads the partial class's cancellation flag and progress reporting.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Common.Constants;
using MigrationEngine.Properties;
using Redemption;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Type = System.Type;
using Thread = System.Threading.Thread;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns true once a logon and logoff against the named profile both succeed. It never
        /// returns false, since every failure path ends in a throw. Only failures whose text
        /// mentions MAPI_E_TIMEOUT or MAPI_E_CALL_FAILED get one more attempt after a five-second
        /// pause. Any other failure is logged and rethrown at once.
        /// </summary>
        private bool OpenNewProfile(string profileName)
        {
            RDOSession session = RedemptionLoader.new_RDOSession();
            try
            {
                ClientAppLogging.Log(string.Format("Signing in after creation of new 2016 profile '{0}'.", profileName), TraceEventType.Verbose );
                // Turns off the session's short MAPI timeout before logon, so this first sign-in
                // is not held to the short wait.
                session.MAPITimeoutShort = false;
                // Type.Missing fills each optional COM argument after the profile name, leaving
                // those logon options at their defaults.
                session.Logon(profileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                // Logoff follows at once: the logon only serves to show that the profile opens,
                // and no mailbox work is done with the session.
                session.Logoff();
                ClientAppLogging.Log(string.Format("Office 365 Outlook 2016 profile '{0}' is provisioned and ready", profileName), TraceEventType.Verbose);
                return true;
            }
            catch (Exception logonException)
            {
                // The error code is searched for in the exception's full ToString text, which
                // includes inner exceptions, so a code carried only by an inner exception also
                // matches.
                if (logonException.ToString().Contains("MAPI_E_TIMEOUT"))
                {
                    ClientAppLogging.Log("Timeout exception while signing in after creation of new 2016 profile.", TraceEventType.Error,
                                         2100345);
                    // Blocks the calling thread for five seconds before the single retry.
                    Thread.Sleep(5000);
                    try
                    {
                        ClientAppLogging.Log("Second attempt (after timeout) to sign in after creation of new 2016 profile.", TraceEventType.Error,
                                             2100346);
                        // The second attempt reuses the same session object with the same
                        // arguments.
                        session.Logon(profileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        session.Logoff();
                        ClientAppLogging.Log(string.Format("Office 365 Outlook 2016 profile '{0}' is provisioned and ready", profileName), TraceEventType.Verbose);
                        return true;
                    } 
                    catch (Exception secondChanceSignInException)
                    {
                        ClientAppLogging.Log("Exception on second attempt while signing into after creation of new 2016 profile.", secondChanceSignInException, TraceEventType.Error,
                                             2100347);
                        // If the retry fails, its exception is only logged; the first logon
                        // exception is the one rethrown to the caller.
                        throw logonException;
                    }
                }

                // Same one-retry handling as the timeout branch. It is reached only when the text
                // did not match MAPI_E_TIMEOUT, since that branch always returns or throws.
                if (logonException.ToString().Contains("MAPI_E_CALL_FAILED"))
                {
                    ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in after creation of new 2016 profile.", TraceEventType.Error,
                                         2100345);
                    Thread.Sleep(5000);
                    try
                    {
                        ClientAppLogging.Log("Second attempt (after call failed) to sign in after creation of new 2016 profile.", TraceEventType.Error,
                                             2100346);
                        session.Logon(profileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        session.Logoff();
                        ClientAppLogging.Log(string.Format("Office 365 Outlook 2016 profile '{0}' is provisioned and ready", profileName), TraceEventType.Verbose);
                        return true;
                    }
                    catch (Exception secondChanceSignInException)
                    {
                        ClientAppLogging.Log("Exception on second attempt while signing into after creation of new 2016 profile.", secondChanceSignInException, TraceEventType.Error,
                                             2100347);
                        throw logonException;
                    }
                }
                
                // Any other logon failure gets no retry.
                ClientAppLogging.Log("Error while signing in after creation of new 2016 profile.", logonException, TraceEventType.Error,
                                     2100348);
                throw logonException;
            }
        }

        /// <summary>
        /// Writes Office 365 connection settings into an existing ProfMan profile and runs the
        /// Exchange service configuration with no UI. Steps run in order: global section, service
        /// lookup or creation, property bag, provider walk, optional provider deletion, then
        /// Configure. repairMode only changes reporting, logging a line instead of updating
        /// progress; the configuration steps are the same.
        /// </summary>
        private void ConfigurePre2016Profile(ProfMan.Profile targetProfile,
                                           string profileName,
                                           string userName,
                                           string emailAddress,
                                           string server,
                                           string proxy,
                                           bool serverIsConnectionPoint,
                                           bool cacheModeOn,
                                           bool repairMode = false)
        {
            if (repairMode)
            {
                ClientAppLogging.Log(string.Format("Repairing profile '{0}'", profileName), TraceEventType.Verbose);
            }
            else
            {
                // Progress is reported only on a fresh configuration, not in repair mode.
                UpdateProgress(string.Format("Preparing to configure profile for Office 365 named \"{0}\"", profileName), 0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, apply2012Fix: false);
            }

            #region Profile level customizations

            // A COMException on the first pass over the global section gets one retry after 200
            // ms. If the retry throws too, that exception leaves the method before any service
            // work starts.
            try
            {
                ProfMan.ProfSect globalProfileSection = targetProfile.GlobalProfSect;
                globalProfileSection[805371935] = userName;
                // The three extra values are written only when the server is the connection point;
                // otherwise this method leaves those global values as they are.
                if (serverIsConnectionPoint)
                {
                    globalProfileSection[1712914435] = -2147422207L;
                    globalProfileSection[1711341571] = 6532L;
                    globalProfileSection[1711538179] = 2L;
                }
            }
            catch (COMException comException)
            {
                ClientAppLogging.Log(string.Format("COMException occurred while setting GlobalProfSect values on Profile '{0}' ", profileName), comException, TraceEventType.Error, 0);
                Thread.Sleep(200);
                // Fetches the section again instead of reusing the one from the failed pass.
                ProfMan.ProfSect globalProfileSection = targetProfile.GlobalProfSect;
                globalProfileSection[805371935] = userName;
                if (serverIsConnectionPoint)
                {
                    globalProfileSection[1712914435] = -2147422207L;
                    globalProfileSection[1711341571] = 6532L;
                    globalProfileSection[1711538179] = 2L;
                }
            }
            #endregion

            #region Provider level 
            
            ProfMan.Service targetService = null;
            // When the profile already has an MSEMS service, the helper hands it back through the
            // ref argument. Its return value is the collection used to add a service when none was
            // found.
            ProfMan.Services targetServices = CheckForExisting_MSEMS_Service(targetProfile, ref targetService);
            if (targetService == null)
            {
                // add Exchange MSEMS service to profile
                ClientAppLogging.Log("Add Exchange Service to profile", TraceEventType.Verbose);
                // A new MSEMS service is added only when the lookup found none, so a second run on
                // the same profile works on the service already there.
                targetService = targetServices.Add("MSEMS", "Microsoft Exchange", false, 0);
                // Short pause after adding the service, before its sections and providers are read
                // below.
                Thread.Sleep(200);
            }

            // The bag is created late-bound from its ProgID. It only gathers values for the
            // Configure call near the end and is not applied to the profile before then.
            var configurationPropertyBag = (ProfMan.PropertyBag)Activator.CreateInstance(Type.GetTypeFromProgID("ProfMan.PropertyBag"));
            // Server and address each go under more than one tag. The provider walk below also
            // writes the same pairs directly into provider sections.
            configurationPropertyBag.Add(1714028575, server);
            configurationPropertyBag.Add(805371935, emailAddress);
            configurationPropertyBag.Add(1711407135, server);
            configurationPropertyBag.Add(1711734815, emailAddress);
            configurationPropertyBag.Add(1711800351, server);

            // Microsoft Exchange DEFAULT settings
            configurationPropertyBag.Add(1713569795, 47); //http://msdn.microsoft.com/en-us/library/ee203797(v=exchg.80).aspx
            configurationPropertyBag.Add(1713831939, RedemptionPropertyTags.ROHAUTH_BASIC); //http://msdn.microsoft.com/en-us/library/ee201587(v=exchg.80).aspx
            configurationPropertyBag.Add(1713700895, "msstd:outlook.com");
            configurationPropertyBag.Add(1713504287, proxy);

            // Only the value under tag 1711341571 depends on cacheModeOn; every other bag entry is
            // the same either way.
            if (cacheModeOn)
            {
                configurationPropertyBag.Add(1711341571, RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE); // new pst, private cache mode
                ClientAppLogging.Log(string.Format("Set cache mode on"), TraceEventType.Verbose);
            }
            else
            {
                configurationPropertyBag.Add(1711341571, 0); // new pst, no cache mode, work offline
                ClientAppLogging.Log(string.Format("Do not set cache mode on"), TraceEventType.Verbose);
            }

            configurationPropertyBag.Add(1711669251, 0x4100);

            // Configure the service -- From http://msdn.microsoft.com/en-us/library/microsoft.office.interop.outlook.iprofilesection.aspx
            ProfMan.ProfSect exchangeProvider_ProfSect = targetService.ProfSect;
            // The server is also written straight into the service's own section now, ahead of
            // Configure.
            exchangeProvider_ProfSect[1714028575] = server;
            
            ProfMan.Providers providers = targetService.Providers;
            // Count is read once, so the loop walks the providers present before any deletion
            // below.
            int providerCount = providers.Count;
            ClientAppLogging.Log(string.Format("Define ({0} providers for Exchange Service for profile", providerCount), TraceEventType.Verbose);

            // Collects, as text for the summary log after the loop, the resource type of each
            // provider that is kept. For example, providers of types 33, 35 and 36 give "33, 35,
            // 36, " with a trailing separator.
            string providerTypesFound = string.Empty;
            // Indexes are added in ascending order, because the loop counts up from 1.
            var providerIndexesToDelete = new List<int>();
            // Provider indexes are one-based, running from 1 through providerCount inclusive.
            for (int providerIndex = 1; providerIndex <= providerCount; providerIndex++)
            {
                // Each provider has its own try, so one failing provider is logged and the rest
                // are still processed. A provider that throws before reaching the default case is
                // never queued for deletion.
                try
                {
                    ProfMan.IProvider provider = providers[providerIndex];
                    string providerDisplayName = provider.DisplayName;
                    string providerServiceName = provider.ServiceName;
                    // A blank display name gets a fallback made of "Default-" and the service
                    // name. This name feeds the logs and the prefix tests below.
                    if (string.IsNullOrEmpty(providerDisplayName))
                    {
                        providerDisplayName = string.Format("Default-{0}", providerServiceName);
                    }
                    ClientAppLogging.Log(string.Format("Provider# {0} '{1}' ResourceType:'{2}' ServiceName:'{3}'",
                                                       providerIndex,
                                                       providerDisplayName,
                                                       provider.ResourceType.ToString(),
                                                       provider.ServiceName), TraceEventType.Verbose);
                    ProfMan.ProfSect targetProvider_ProfSect = provider.ProfSect;
                    // resourceFlags is null when the value read is not an int. A null then makes
                    // every flag test below false, because the lifted & yields null and null > 0
                    // is false.
                    int? resourceFlags = GetProviderValue(provider, MAPITags.PR_RESOURCE_FLAGS) as int?;
                    int resourceType = provider.ResourceType;
                    // Cases 33, 35, 36 and 0 are kept and get values written; every other resource
                    // type is logged and queued for deletion.
                    switch (resourceType)
                    {
                        case 33:
                            int? openFlags = GetProviderValue(provider, MAPITags.PR_PROFILE_OPEN_FLAGS) as int?;
                            int? profileType = GetProviderValue(provider, MAPITags.PR_PROFILE_TYPE) as int?;
                            ClientAppLogging.Log(string.Format("MSEMS Store: '{0}' - '{1}' OpenFlags '{2}' ProfileType '{3}' ResourceFlags '{4}'", providerServiceName, providerDisplayName, openFlags,
                                                               profileType, resourceFlags), TraceEventType.Verbose);
                            // Prefix checks are case-insensitive through ToUpper, so "Private
                            // Folders" and "PRIVATE FOLDERS" both match.
                            if (providerDisplayName.ToUpper().StartsWith("PRIVATE FOLDERS")) // the primary store
                            {
                                providerTypesFound += resourceType.ToString() + ", ";
                                // Appends the address to the current name: the display name, " -
                                // ", then emailAddress.
                                targetProvider_ProfSect[805371935] = providerDisplayName + " - " + emailAddress;
                            }
                            else
                            {
                                // The checks run in this order, so a store carrying the
                                // default-store flag is renamed even if its name starts with
                                // "Public Folders".
                                if ((resourceFlags & RedemptionPropertyTags.STATUS_DEFAULT_STORE) > 0) // Archive - primary
                                {
                                    providerTypesFound += resourceType.ToString() + ", ";
                                    // The display name is replaced with "Private Folders for "
                                    // followed by the address.
                                    targetProvider_ProfSect[805371935] = "Private Folders for " + emailAddress;
                                }
                                else if (profileName.Contains("_test_skip_provider_"))
                                {
                                    // With the test marker in the profile name, every case-33
                                    // store that is neither the named private store nor flagged as
                                    // default is queued for deletion, public folders included.
                                    ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'",
                                                                       providerIndex,
                                                                       providerDisplayName), TraceEventType.Verbose);
                                    providerIndexesToDelete.Add(providerIndex);
                                }
                                else if (providerDisplayName.ToUpper().StartsWith("PUBLIC FOLDERS")) // not a private store
                                {
                                    // The remaining branches all keep the store and record its
                                    // type; they differ only in which condition matched.
                                    providerTypesFound += resourceType.ToString() + ", ";
                                }
                                else if ((resourceFlags & RedemptionPropertyTags.STATUS_NO_DEFAULT_STORE) > 0) // Archive - secondary
                                {
                                    providerTypesFound += resourceType.ToString() + ", ";
                                }
                                else
                                {
                                    providerTypesFound += resourceType.ToString() + ", ";
                                }
                            }
                            // Every case-33 store, including one just queued for deletion, gets
                            // the server and the value 1 under these two tags.
                            targetProvider_ProfSect[1712062495] = server;
                            targetProvider_ProfSect[1720188931] = 1;
                            break;

                        case 35:
                            providerTypesFound += resourceType.ToString() + ", ";
                            // Reads the section from the provider again rather than reusing
                            // targetProvider_ProfSect.
                            var providerProfSect = provider.ProfSect; // But some Providers don't have any ProfSects!
                            providerProfSect[1714028575] = server;
                            break;

                        case 36:
                            providerTypesFound += resourceType.ToString() + ", ";
                            targetProvider_ProfSect[1712062495] = server;
                            break;

                        // The fullest set: the same server, address, proxy and authentication
                        // values that the property bag holds, written directly into this
                        // provider's section.
                        case 0:
                            ClientAppLogging.Log(string.Format("MSEMS Store: '{0}' ResourceType:'{1}' ResourceFlags '{2}'", providerDisplayName, resourceType, resourceFlags), TraceEventType.Verbose);
                            providerTypesFound += resourceType.ToString() + ", ";
                            targetProvider_ProfSect[805371935] = emailAddress;
                            targetProvider_ProfSect[1714028575] = server;
                            targetProvider_ProfSect[1711407135] = server;
                            targetProvider_ProfSect[1711734815] = emailAddress;
                            targetProvider_ProfSect[1711800351] = server;
                            targetProvider_ProfSect[1713700895] = "msstd:outlook.com"; //http://blogs.technet.com/b/nexthop/archive/2008/07/23/the-outlook-everywhere-experience-clearing-up-the-confusion.aspx
                            targetProvider_ProfSect[1713504287] = proxy;
                            targetProvider_ProfSect[1713831939] = RedemptionPropertyTags.ROHAUTH_BASIC;
                            // The flags value here is the sum of three named constants, whereas
                            // the bag's entry under the same tag uses 47.
                            targetProvider_ProfSect[1713569795] = (RedemptionPropertyTags.ROHFLAGS_USE_ROH + RedemptionPropertyTags.ROHFLAGS_SSL_ONLY + RedemptionPropertyTags.ROHFLAGS_MUTUAL_AUTH);
                            // Mirrors the global-section branch: connection-point values when
                            // serverIsConnectionPoint is set, otherwise the private cache value
                            // whatever cacheModeOn says.
                            if (serverIsConnectionPoint)
                            {
                                targetProvider_ProfSect[1712914435] = -2147422207L;
                                targetProvider_ProfSect[1711341571] = 6532L;
                                targetProvider_ProfSect[1711538179] = 2L;
                            }
                            else
                            {
                                targetProvider_ProfSect[1711341571] = RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE; // new pst, private cache mode
                            }

                            break;

                        default:
                            ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'",
                                                               providerIndex,
                                                               providerDisplayName), TraceEventType.Verbose);
                            // Only queued here; deletion happens after the loop, once every index
                            // has been read.
                            providerIndexesToDelete.Add(providerIndex);
                            break;
                    }
                }
                catch (Exception exc)
                {
                    ClientAppLogging.Log("Exception on provider# " + providerIndex, exc, TraceEventType.Error,
                                         757575);
                }
            }

            try
            {
                ClientAppLogging.Log(string.Format("Found {0} unneeded providers", providerIndexesToDelete.Count), TraceEventType.Verbose);
                // Deletion runs only when the profile name carries this test marker; otherwise the
                // queued indexes are just counted in the log above.
                if (profileName.Contains("_test_delete_unneeded_providers_"))
                {
                    // Deletes from the highest queued index down, so each delete leaves the
                    // smaller indexes pointing at the same providers. For example, a queue of [2,
                    // 4] deletes 4, then 2.
                    while (providerIndexesToDelete.Count > 0)
                    {
                        int count = providerIndexesToDelete.Count;
                        int indexToDelete = providerIndexesToDelete[count - 1];
                        // Re-reads the provider collection on each pass to log details of the
                        // provider about to be removed.
                        var tempProviders = targetService.Providers;
                        ProfMan.Provider tempProvider = tempProviders[indexToDelete];
                        ClientAppLogging.Log(string.Format("Delete unneeded Provider# {0} '{1}' ResourceType:'{2}' ServiceName:'{3}'",
                                                           indexToDelete,
                                                           tempProvider.DisplayName,
                                                           tempProvider.ResourceType.ToString(),
                                                           tempProvider.ServiceName), TraceEventType.Verbose);

                        providers.Delete(indexToDelete);
                        providerIndexesToDelete.RemoveAt(count - 1);
                    }                    
                }
            }
            catch (Exception exc)
            {
                // A failure here is logged and swallowed. Providers still queued stay in the
                // profile, and configuration carries on.
                ClientAppLogging.Log("Exception deleting unneeded providers", exc, TraceEventType.Error,
                                     7575757);
            }

            ClientAppLogging.Log(string.Format("Ready to configure providers: {0}", providerTypesFound), TraceEventType.Verbose);
            #endregion

            if (!repairMode)
            {
                UpdateProgress(Resources.UpdateProgress_Configuring_newly_created_profile_The_program_will_enter_your_Office_365_credentials_so_you_dont_have_to, 0.65, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS, apply2012Fix: false);
            }

            // The loop ends on success or once tryCount reaches tryMax.
            bool configured = false;
            bool authFailed = false;
            int tryCount = 0;
            int tryMax = 1;
            while (!configured && !authFailed && tryCount < tryMax)
            {
                tryCount++;
                try
                {
                    ClientAppLogging.Log(
                        string.Format("Configure the Office 365 profile {0} for {1} ({2}). Try #{3}", profileName, userName, emailAddress, tryCount),
                        TraceEventType.Information);
                    // uiNever runs Configure without any dialog, so every value it needs has to
                    // come from configurationPropertyBag.
                    targetService.Configure(ProfMan.ServiceConfigureUIEnum.uiNever, 0, configurationPropertyBag);
                    ClientAppLogging.Log(
                        string.Format("Successfully configured the Office 365 profile {0} for {1} ({2}).", profileName, userName, emailAddress),
                        TraceEventType.Information);
                    configured = true;
                }
                catch (Exception exc)
                {
                    // An error with an inner exception is logged with the inner one attached, and
                    // the network-error code is looked for in both the outer and inner messages.
                    if (exc.InnerException != null)
                    {
                        ClientAppLogging.Log(
                            string.Format("Error while configuring the Office 365 profile {0} for {1} ({2}). Inner Exception: {3}. Immediate Try #{4}", profileName,
                                          userName,
                                          emailAddress, exc.Message, tryCount),
                            exc.InnerException,
                            TraceEventType.Error, 2000472);

                        if (exc.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR") ||
                            exc.InnerException.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR"))
                        {
                            // A cancelled automation is reported as its own exception wrapping the
                            // original, rather than as a plain configuration failure.
                            if (_bAutomationCancelled)
                            {
                                throw new Exception("Profile configuration was cancelled, resulting in inner MAPI_E_NETWORK_ERROR", exc);
                            }
                            // Another attempt happens only while tryCount is below tryMax, after a
                            // wait of tryCount seconds.
                            if (tryCount < tryMax)
                            {
                                Thread.Sleep(1000 * tryCount);
                                continue;
                            }
                        }

                        // Any error not retried ends here, wrapped so the caller gets one message
                        // with the original as its inner exception.
                        throw new Exception("Could not configure profile due to exceptions", exc);
                    }
                    ClientAppLogging.Log(string.Format("Error while configuring the Office 365 profile {0} for {1} ({2}). Immediate Try #{3}", profileName, userName,
                                                       emailAddress, tryCount),
                                         exc,
                                         TraceEventType.Error, 2000473);
                    // Without an inner exception, a message containing "timeout" in any letter
                    // case is handled the same way as a network error.
                    if (exc.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR") || exc.Message.ToLower().Contains("timeout"))
                    {
                        if (_bAutomationCancelled)
                        {
                            throw new Exception("Profile configuration was cancelled, resulting in MAPI_E_NETWORK_ERROR", exc);
                        }
                        if (tryCount < tryMax)
                        {
                            Thread.Sleep(1000 * tryCount);
                            continue;
                        }
                    }

                    // Every other failure without an inner exception is wrapped the same way as
                    // above.
                    throw new Exception("Could not configure profile due to exceptions", exc);
                }
            }
        }
    }
}
