/*
 * Sets up the Exchange (MSEMS) service of an Outlook MAPI profile for Office 365 through ProfMan,
 * and finds profiles by name so they can be repaired. Configure2016Profile finds or adds the MSEMS
 * service and writes the user name and email address into the global and EMSMDB profile sections.
 * It then walks the service's providers, setting values according to each provider's resource
 * type, and finally calls Configure with a property bag and no UI. RepairProfileByName loads the
 * profiles, finds the named one and hands off to RepairProfile, returning false with a reason on
 * failure. The shared _bAutomationCancelled flag decides which exception is thrown when
 * configuration fails with a network or timeout error.
 */
using ProfMan;
using Redemption;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Xml.Schema;
using System.Xml.Serialization;
using Domain;
using System.Runtime.InteropServices.ComTypes;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Common.Constants;
using Common;
using Microsoft.VisualBasic.FileIO;
using System.Web;
using BravoTro.MigrationAssistant.Helpers;
namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        //  PROF MAN HELPERS

        #region PROF MAN HELPERS

        /// <summary>
        /// This method configures a specific targetProfile using the default Exchange service (MSEMS):
        ///  GlobalProfSect[805371935]: [userName]
        ///  GlobalProfSect[1711341571]: 2436 aka 0x98c
        ///  GlobalProfSect[1715535903]: [emailAddress]
        ///  EMSMDB Section Guid (GlobalProfSect[1024786690]): [MAPI STORE GUID]
        ///  EMSMDB [805371935]: [userName]
        ///  EMSMDB [1715535903]: [emailAddress]
        /// providers:
        /// Provider ResourceType 33 ('Private Folders for [emailAddress]' or '[displayName] - [emailAddress]')
        ///  ProviderProfSect[805371935]
        /// Provider ResourceType 35 (unknown)
        /// Provider ResourceType 36
        ///  ProviderProfSect[1712062495] = [server]
        /// Provider ResourceType 0
        ///  ProviderProfSect[805371935] = [emailAddress]
        ///  ProviderProfSect[1715535903] = [emailAddress]
        ///  ProviderProfSect[1711341571] = CONFIG_OST_CACHE_PRIVATE
        /// on office automation cancelled throw exception
        /// </summary>
        /// <param name="targetProfile"></param>
        /// <param name="profileName"></param>
        /// <param name="userName"></param>
        /// <param name="emailAddress"></param>
        /// <param name="server"></param>
        /// <param name="proxy"></param>
        /// <param name="serverIsConnectionPoint"></param>
        /// <param name="cacheModeOn"></param>
        private void Configure2016Profile(
            ProfMan.Profile targetProfile,
            string profileName,
            string userName,
            string emailAddress,
            string server,
            string proxy,
            bool serverIsConnectionPoint,
            bool cacheModeOn,
            bool repairMode = false
            )
        {
            // repairMode only changes reporting: a repair writes a log line here and skips both
            // progress updates, while every configuration step below runs the same way in both
            // modes.
            if (repairMode)
            {
                ClientAppLogging.Log(string.Format("Repairing profile '{0}'", profileName), TraceEventType.Verbose);
            }
            else
            {
                // This reports 0.4 with the same trailing arguments as the later 0.65 update, so
                // the two calls mark two stages of the same migration task.
                UpdateProgress(string.Format("Preparing to configure profile for Office 365 named \"{0}\"", profileName),
                0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            ProfMan.Service newService = null;
            ClientAppLogging.Log(string.Format("New Profile has {0} services at creation", targetProfile.Services.Count), TraceEventType.Verbose);
            // The Services collection is read with indexes from 1 to Count inclusive, so it is
            // 1-based. A profile with no services skips the search and goes straight to adding
            // MSEMS.
            if (targetProfile.Services.Count != 0)
            {
                ProfMan.Services profileServices = targetProfile.Services;
                // The loop stops at the first service named MSEMS. A service that throws when read
                // is logged with its index and skipped, so one bad entry does not end the search.
                for (int index = 1; index <= profileServices.Count; index++)
                {
                    try
                    {
                        ProfMan.Service foundService = profileServices[index];
                        if (foundService.ServiceName == "MSEMS")
                        {
                            newService = foundService;
                            ClientAppLogging.Log(string.Format("Default Exchange Service found on new profile: '{0}' = '{1}'", newService.ServiceName, newService.DisplayName), TraceEventType.Verbose);
                            break;
                        }
                        ClientAppLogging.Log(string.Format("Other Service found on new profile: '{0}' = '{1}'", foundService.ServiceName, foundService.DisplayName), TraceEventType.Verbose);
                    }
                    catch (Exception ex)
                    {
                        ClientAppLogging.Log(string.Format("Exception attempting to find service {0}", index), ex, TraceEventType.Error, 7575757);
                    }
                }
            }

            // The service is added here either when no MSEMS service exists or when every service
            // that might have been MSEMS threw while being read.
            if (newService == null)
            {
                ClientAppLogging.Log("Add Exchange Service to profile", TraceEventType.Verbose);

                newService = targetProfile.Services.Add("MSEMS", "Microsoft Exchange", false, 0);
            }


            //set profile properties before configuring, they will not persist if added after
            try
            {
                // update or create EMSMDB Section properties
                var emsmdbSectionProp = targetProfile.GlobalProfSect[(int)AdditionalMAPIEnums.PR_EMSMDB_SECTION_UID];
                // The EMSMDB section is found through a UID stored in the global section. When
                // that UID is absent, the EMSMDB step is skipped, and any exception here is only
                // logged, so the global section writes below still run.
                if (emsmdbSectionProp != null)
                {
                    // Formatting with "{0}" turns the stored value into the string that is passed
                    // as the section id. An empty result skips the section instead of opening it.
                    string emsmdbSectionId = string.Format("{0}", emsmdbSectionProp);

                    ClientAppLogging.Log(string.Format("EMSMDB Section Guid='{0}' as string '{1}' as formatted '{0:D}'", emsmdbSectionProp, emsmdbSectionId), TraceEventType.Verbose);
                    if (!string.IsNullOrEmpty(emsmdbSectionId))
                    {
                        // The EMSMDB section gets the same email address and user name that are
                        // written into the global section below.
                        var emsmdbSection = targetProfile.OpenProfileSection(emsmdbSectionId);
                        emsmdbSection[(int)AdditionalMAPIEnums.PR_PROFILE_USER_SMTP_EMAIL_ADDRESS] = emailAddress;
                        emsmdbSection[805371935] = userName;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception in EMSMDB Section"), ex, TraceEventType.Error, 0);
            }

            // These global writes sit outside any try block, so unlike the EMSMDB block, a failure
            // here propagates to the caller before any provider is touched.
            targetProfile.GlobalProfSect[805371935] = userName;
            targetProfile.GlobalProfSect[1711341571] = 2436L;
            targetProfile.GlobalProfSect[(int)AdditionalMAPIEnums.PR_PROFILE_USER_SMTP_EMAIL_ADDRESS] = emailAddress;

            // The bag is created through its COM ProgID and is only used when it is passed to
            // Configure. Its values take effect during configuration, whereas ProfSect assignments
            // are written straight into the sections.
            ProfMan.PropertyBag newServicePropertyBag = (ProfMan.PropertyBag)Activator.CreateInstance(Type.GetTypeFromProgID("ProfMan.PropertyBag"));
            // In the bag, tag 805371935 carries the email address, while the global section's tag
            // 805371935 carries the user name.
            newServicePropertyBag.Add(805371935, emailAddress);
            // cacheModeOn only chooses the bag value for tag 1711341571: CONFIG_OST_CACHE_PRIVATE
            // when on, 0 when off.
            if (cacheModeOn)
            {
                newServicePropertyBag.Add(1711341571, Common.Constants.RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE);
                ClientAppLogging.Log(string.Format("Set cache mode on"), TraceEventType.Verbose);
            }
            else
            {
                newServicePropertyBag.Add(1711341571, 0);
                ClientAppLogging.Log(string.Format("Do not set cache mode on"), TraceEventType.Verbose);
            }

            // The count is read once, so the loop visits providers 1 through this value.
            int providerCount = newService.Providers.Count;
            ClientAppLogging.Log(string.Format("Define ({0} providers for Exchange Service for profile", providerCount), TraceEventType.Verbose);
            // Each recognised provider appends its resource type followed by ", ". For example,
            // providers of types 33, 36 and 0 give "33, 36, 0, ".
            var providerTypesFound = "";
            var skippingProviderNumberList = new List<int>();

            // Each provider has its own try block: an exception is logged with the provider's
            // index and the loop moves on to the next provider.
            for (int index = 1; index <= providerCount; index++)
            {
                try
                {
                    ProfMan.IProvider newProvider = newService.Providers[index];
                    var providerDisplayName = newProvider.DisplayName;
                    // An empty display name is replaced with "Default-" plus the service name, so
                    // ServiceName "MSEMS" gives "Default-MSEMS". The prefix checks below then test
                    // this name.
                    if (string.IsNullOrEmpty(providerDisplayName))
                        providerDisplayName = "Default-" + newProvider.ServiceName;
                    ClientAppLogging.Log(string.Format("Provider# {0} '{1}' ResourceType:'{2}' ServiceName:'{3}'", index, providerDisplayName, newProvider.ResourceType, newProvider.ServiceName), TraceEventType.Verbose);

                    // The `as int?` cast yields null when the value is missing or not an int. With
                    // null, the lifted `&` below yields null and `null > 0` is false, so neither
                    // flag branch matches such a provider.
                    int? resourceFlags = GetProviderValue(newProvider, Redemption.MAPITags.PR_RESOURCE_FLAGS) as int?;
                    // Only resource types 33, 35, 36 and 0 are handled. Any other type is logged
                    // and its index is added to the skip list.
                    switch (newProvider.ResourceType)
                    {
                        case 33:
                            int? providerOpenFlags =
                                GetProviderValue(newProvider,
                                    Redemption.MAPITags.PR_PROFILE_OPEN_FLAGS) as int?;
                            int? providerProfileType = GetProviderValue(newProvider,
                                Redemption.MAPITags.PR_PROFILE_TYPE) as int?;

                            ClientAppLogging.Log(
                                string.Format(
                                    "MSEMS Store: '{0}' - '{1}' OpenFlags '{2}' ProfileType '{3}' ResourceFlags '{4}'",
                                    newProvider.ServiceName, providerDisplayName, providerOpenFlags, providerProfileType,
                                    resourceFlags), TraceEventType.Verbose);
                            // Branch order matters here. The case-insensitive "PRIVATE FOLDERS"
                            // name test comes first, and a match writes the name plus " - " plus
                            // emailAddress. Only after that is the default-store flag checked.
                            if (providerDisplayName.ToUpper().StartsWith("PRIVATE FOLDERS"))
                            {
                                providerTypesFound += newProvider.ResourceType + ", ";
                                newProvider.ProfSect[805371935] = providerDisplayName + " - " + emailAddress;
                            }
                            else if ((resourceFlags & Common.Constants.RedemptionPropertyTags.STATUS_DEFAULT_STORE) > 0)
                            {
                                providerTypesFound += newProvider.ResourceType + ", ";
                                newProvider.ProfSect[805371935] = "Private Folders for " + emailAddress;
                            }
                            else if (profileName.Contains("_testSkipProviders_")) //debugging skip any 
                            {
                                ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'", index, providerDisplayName), TraceEventType.Verbose);
                                skippingProviderNumberList.Add(index);
                            }
                            else if (providerDisplayName.ToUpper().StartsWith("PUBLIC FOLDERS"))
                            {
                                providerTypesFound += newProvider.ResourceType + ", ";
                            }
                            else if ((resourceFlags & Common.Constants.RedemptionPropertyTags.STATUS_NO_DEFAULT_STORE) > 0)
                            {
                                providerTypesFound += newProvider.ResourceType + ", ";
                            }
                            else
                            {
                                providerTypesFound += newProvider.ResourceType + ", ";
                            }

                            break;
                        case 35:
                            providerTypesFound += newProvider.ResourceType + ", ";
                            break;
                        // Type 36 providers get the server argument written to tag 1712062495.
                        case 36:
                            providerTypesFound += newProvider.ResourceType + ", ";
                            newProvider.ProfSect[1712062495] = server;
                            break;
                        // Type 0 providers receive the email address under two tags and
                        // CONFIG_OST_CACHE_PRIVATE under tag 1711341571, whatever the value of
                        // cacheModeOn.
                        case 0:
                            ClientAppLogging.Log(
                                string.Format("MSEMS Store: '{0}' ResourceType:'{1}' ResourceFlags '{2}'",
                                    providerDisplayName, newProvider.ResourceType, resourceFlags), TraceEventType.Verbose);

                            providerTypesFound += newProvider.ResourceType + ", ";
                            // Sets provider profile section for GAL
                            newProvider.ProfSect[805371935] = emailAddress;
                            newProvider.ProfSect[(int)AdditionalMAPIEnums.PR_PROFILE_USER_SMTP_EMAIL_ADDRESS] = emailAddress;
                            newProvider.ProfSect[1711341571] = Common.Constants.RedemptionPropertyTags.CONFIG_OST_CACHE_PRIVATE;
                            break;
                        default:
                            ClientAppLogging.Log(string.Format("Skip provider# {0} '{1}'", index, providerDisplayName), TraceEventType.Verbose);
                            skippingProviderNumberList.Add(index);
                            break;

                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(string.Format("Exception on provider# {0}", index), ex, TraceEventType.Error, 757575);
                }

            }
            // Repair mode suppresses this progress step, just as it suppressed the first one.
            if (!repairMode)
            {
                UpdateProgress(
                    "Configuring newly created profile. The program will enter your Office 365 credentials, so you don't have to.",
                    0.65, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);
            }
            try
            {
                ClientAppLogging.Log(string.Format("Configure the Office 365 profile {0} for {1} ({2}).", profileName,
                    userName, emailAddress), TraceEventType.Information);

                // uiNever stops any configuration dialog from showing, so the values come from the
                // profile sections already written and from the property bag.
                newService.Configure(ServiceConfigureUIEnum.uiNever, 0, newServicePropertyBag);

                ClientAppLogging.Log(string.Format("Successfully configured the Office 365 profile {0} for {1} ({2}).",
                    profileName, userName, emailAddress), TraceEventType.Information);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(
                    string.Format("Error while configuring the Office 365 profile {0} for {1} ({2}).", profileName,
                        userName, emailAddress), ex, TraceEventType.Error, 2000473);
                // A failure whose message contains MAPI_E_NETWORK_ERROR (case-insensitive) or
                // "timeout" is reported as a cancellation only when _bAutomationCancelled is set.
                // Every other failure falls through to the generic exception, and both keep the
                // original exception as the inner one.
                if (ex.Message.ToUpper().Contains("MAPI_E_NETWORK_ERROR") || ex.Message.ToLower().Contains("timeout"))
                {
                    if (_bAutomationCancelled)
                        throw new Exception("Profile configuration was cancelled, resulting in MAPI_E_NETWORK_ERROR", ex);
                }
                throw new Exception("Could not configure profile due to exceptions", ex);
            }


        }

        /// <summary>
        /// The ref argument receives each service read before its name is tested, and the loop
        /// breaks on the first MSEMS service. With zero services the argument keeps its incoming
        /// value. Errors on one service or on Count are logged and swallowed, and the method always
        /// returns the profile's Services collection.
        /// </summary>
        private static ProfMan.Services CheckForExisting_MSEMS_Service(ProfMan.Profile targetProfile, ref ProfMan.Service newService)
        {
            ProfMan.Services newServiceList = targetProfile.Services;
            try
            {
                int serviceCount = newServiceList.Count;
                ClientAppLogging.Log(string.Format("New Profile has {0} services at creation", serviceCount), TraceEventType.Verbose);
                if (serviceCount != 0)
                {
                    for (int index = 1; index <= serviceCount; index++)
                    {
                        try
                        {
                            ProfMan.Service aNewService = newServiceList[index];
                            newService = aNewService;
                            if (aNewService.ServiceName != "MSEMS")
                            {
                                ClientAppLogging.Log(string.Format("Other Service found on new profile: '{0}' = '{1}'", newService.ServiceName, newService.DisplayName), TraceEventType.Verbose);
                                continue;
                            }
                            ClientAppLogging.Log(string.Format("Default Exchange Service found on new profile: '{0}' = '{1}'", newService.ServiceName, newService.DisplayName), TraceEventType.Verbose);
                            break;
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log(string.Format("Exception attempting to find service {0}", index), ex, TraceEventType.Error, 7575757);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception attempting to find existing services"), ex, TraceEventType.Error, 7575757);
            }


            return newServiceList;
        }

        /// <summary>
        /// Specific implementation for repairing a profile
        /// </summary>
        /// <param name="repairingProfileName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="emailAddress"></param>
        /// <param name="server"></param>
        /// <param name="proxy"></param>
        /// <param name="serverIsConnectionPoint"></param>
        /// <param name="cacheModeOn"></param>
        /// <returns></returns>
        public bool RepairProfileByName(string repairingProfileName, string userName, string password,
           string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOn, out string reason,
           bool automationIsAlreadyStarted = false, bool reopenOutlook = true)
        {
            System.GC.Collect();

            try
            {
                ClientAppLogging.Log(
                    string.Format("Find the profile for Office 365 named '{0}'", repairingProfileName),
                    TraceEventType.Verbose);

                var profiles = GetProfManProfiles();
                // When profiles cannot be loaded, the method returns false with a fixed reason and
                // no search is attempted.
                if (profiles == null)
                {
                    reason = "Failure to repair profile due to failure to get profiles";
                    return false;
                }

                // FindProfileByName may set reason itself, but that value is overwritten below
                // when no profile is returned.
                var repairingProfile = FindProfileByName(profiles, repairingProfileName, out reason);

                if (repairingProfile == null)
                {
                    reason = string.Format("Did not find profile '{0}' to be repaired.", repairingProfileName);
                    ClientAppLogging.Log(
                          reason, TraceEventType.Error, 7878787);
                    return false;
                }

                // On this path, both the result and reason come entirely from RepairProfile, which
                // also receives the automation and reopen flags unchanged.
                return RepairProfile(repairingProfile, repairingProfileName, userName, password,
            emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, out reason, automationIsAlreadyStarted, reopenOutlook);



            }
            catch (Exception ex)
            {
                // Any exception from the lookup or the repair ends up here. It is logged with code
                // 2000441 and turned into a reason built from the exception text, and control
                // reaches the final return false only through this path.
                ClientAppLogging.Log(
                    string.Format("Error preparing to repair the Office 365 profile {0} for {1} ({2}).",
                        repairingProfileName, userName, emailAddress), ex, TraceEventType.Error, 2000441);

                reason = "Failure to repair profile due to exception: " + ex.ToString();
                if (ex.InnerException != null)
                    reason += ex.ToString();
            }
            return false;
        }


        #endregion
    }
}
