/*
 * Creates and configures Outlook mail profiles through the ProfMan COM library, and registers the
 * Redemption and ProfMan COM DLLs that match the bitness of the process. CreateProfile gets a
 * profile collection through GetProfManProfiles, which calls ProfManProfiles, then
 * ProfManProfilesInstance, then ProfManProfilesRaw. ProfManProfilesRaw activates the COM class
 * that ProfManClassType resolves from its ProgID and caches in a static field. Any profile already
 * holding the target name is deleted first. The new profile is then either copied from a source
 * profile, when its name contains "_copy_", or added empty, and ConfigureProfile fills it in along
 * a path chosen by the Outlook version. A failure deletes the partial profile and turns the
 * exception into a readable reason string. The Windows automation loop runs around the whole
 * operation.
 */
using System;
using System.Linq;
using System.Threading;


using BravoTro.MigrationAssistant.Helpers.Logging;

using Microsoft.Win32;

using Redemption;

using System.IO;
using System.Runtime.InteropServices.ComTypes;
using BravoTro.MigrationAssistant.Helpers;

using System.Diagnostics;
using System.Runtime.InteropServices;

using ProfMan;
using BravoTro.MigrationAssistant.ClientFramework;

using Process = System.Diagnostics.Process;


namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {

        /// <summary>
        /// Reads the profile-section property of the provider for the given MAPI tag. It never
        /// returns null and never throws: a missing value becomes the string "null" and a failed
        /// read becomes "-", so callers always get something they can format.
        /// </summary>
        private static Object GetProviderValue(ProfMan.IProvider provider, Redemption.MAPITags mapiTag)
        {
            try
            {
                var val = provider.ProfSect[(int)mapiTag];
                if (val != null)
                {
                    return val;
                }

                return "null";
            }
            catch (Exception)
            {
                return "-";
            }

        }

        /// <summary>
        /// Reads ProfManClassType only for its side effect, the one-time ProgID lookup. Any
        /// exception from that lookup reaches the caller.
        /// </summary>
        private static void InitializeProfManClassType()
        {
            _ = ProfManClassType;
        }

        /// <summary>
        /// Reports whether the ProgID lookup has already succeeded, without starting it the way
        /// reading ProfManClassType would.
        /// </summary>
        private static bool IsProfManClassTypeInitialized
        {
            get
            {
                return (_ProfManClassType != null);
            }
        }

        /// <summary>
        /// Caches the COM type for ProfMan.Profiles in the static _ProfManClassType on first use
        /// and returns the cached value after that.
        /// </summary>
        private static System.Type ProfManClassType
        {
            get
            {
                if (_ProfManClassType == null)
                {
                    ClientAppLogging.Log(String.Format("Get ClassType of ProfMan.Profiles"), TraceEventType.Verbose);
                    // throwOnError is true, so an unregistered ProgID throws here instead of
                    // returning null. The field stays null after a failure, and the next read
                    // tries the lookup again.
                    _ProfManClassType = System.Type.GetTypeFromProgID("ProfMan.Profiles", true);
                    ClientAppLogging.Log(String.Format("ClassType of ProfMan.Profiles = {0}", _ProfManClassType == null ? "" : _ProfManClassType.ToString()), TraceEventType.Verbose);
                }

                return _ProfManClassType;
            }

        }

        /// <summary>
        /// Returns the profile collection and logs richer diagnostics when creating it fails. For a
        /// COMException it also logs whether the ProfMan class key was found in the registry, then
        /// rethrows. Other exceptions are logged and rethrown unchanged.
        /// </summary>
        private static ProfMan.Profiles GetProfManProfiles()
        {
            try
            {
                return ProfManProfiles;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                try
                {
                    // The registry read can throw on its own, so it has its own try. The catch
                    // then logs that registration state could not be determined, and the original
                    // COM error is still rethrown.
                    var val = RegistryHelper.ProfManKeyValue;

                    if (val != null)
                    {
                        ClientAppLogging.Log(String.Format("COMException in ProfManProfiles. Class registry: {0}.", val), ex,
                        TraceEventType.Error, 2000379);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("COMException in ProfManProfiles. Class not found in registry."), ex,
                        TraceEventType.Error, 2000379);
                    }
                }
                catch
                {
                    ClientAppLogging.Log(String.Format("COMException in ProfManProfiles. Can't determine if Class is in registry."), ex,
                    TraceEventType.Error, 2000379);
                }

                throw ex;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in GetProfManProfilesRaw."), ex,
                TraceEventType.Error, 2000379);

                throw ex;
            }
        }

        /// <summary>
        /// Registers the COM DLLs that match the running process and unregisters the other bitness.
        /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. Any failure is logged and
        /// swallowed, so callers carry on without knowing whether registration worked.
        /// </summary>
        private static void RegisterRedemptionDLLs()
        {
            try
            {
                // Appends a separator to the application directory so the DLL file names can be
                // joined straight onto it.
                var location = Path.GetDirectoryName(ProcessHelper.ApplicationLocation) + Path.DirectorySeparatorChar;

                if (IntPtr.Size == 8)
                {
                    // 64-bit
                    ClientAppLogging.Log("Unregister 32-bit DLLs", TraceEventType.Verbose);

                    // Each path is wrapped in double quotes so that a directory containing spaces
                    // reaches the registration command as a single argument. The calls that pass
                    // true follow the "Unregister" log entry.
                    ClientOperations.RegisterDLL(@"""" + location + @"ProfMan.DLL""", true);
                    ClientOperations.RegisterDLL(@"""" + location + @"Redemption.DLL""", true);

                    ClientAppLogging.Log("Register 64-bit DLLs", TraceEventType.Verbose);

                    ClientOperations.RegisterDLL(@"""" + location + @"ProfMan64.DLL""");
                    ClientOperations.RegisterDLL(@"""" + location + @"Redemption64.DLL""");
                }
                else
                {
                    // 32-bit
                    ClientAppLogging.Log("Unregister 64-bit DLLs", TraceEventType.Verbose);
                    ClientOperations.RegisterDLL(@"""" + location + @"ProfMan64.DLL""", true);
                    ClientOperations.RegisterDLL(@"""" + location + @"Redemption64.DLL""", true);

                    ClientAppLogging.Log("Register 32-bit DLLs", TraceEventType.Verbose);
                    ClientOperations.RegisterDLL(@"""" + location + @"ProfMan.DLL""");
                    ClientOperations.RegisterDLL(@"""" + location + @"Redemption.DLL""");
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Failed to register dlls."), ex, TraceEventType.Error, 2000379);
            }

        }

        /// <summary>
        /// Every read creates a brand-new COM collection and stores it in the static _Profiles,
        /// replacing the previous reference. Two reads therefore give two separate objects.
        /// </summary>
        private static ProfMan.Profiles ProfManProfiles
        {

            get
            {
                _Profiles = ProfManProfilesInstance();

                if (_Profiles == null)
                {
                    ClientAppLogging.Log(String.Format("Failed to open profile collection."), TraceEventType.Error, 2000373);
                    throw new System.Exception("Failed to open profiles collection.");
                }

                return _Profiles;
            }
        }

        /// <summary>
        /// Same creation path as ProfManProfiles, but the result is not stored in _Profiles and
        /// there is no extra null check.
        /// </summary>
        private static ProfMan.Profiles ProfManProfilesTemp
        {
            get
            {
                return ProfManProfilesInstance();
            }
        }

        /// <summary>
        /// Tries creation once more after any exception, whatever its type, and only logs the first
        /// failure. If the second ProfManProfilesRaw call throws, that exception goes to the
        /// caller.
        /// </summary>
        private static ProfMan.Profiles ProfManProfilesInstance()
        {
            try
            {
                return ProfManProfilesRaw();
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                ClientAppLogging.Log("Exception in ProfManProfilesInstance. COMException. Re-register DLLs and try again.", ex, TraceEventType.Error, 2000373);
                return ProfManProfilesRaw();
            }
            catch (System.Runtime.InteropServices.InvalidComObjectException ex)
            {
                ClientAppLogging.Log("Exception in ProfManProfilesInstance. InvalidComObjectException. Re-register DLLs and try again.", ex, TraceEventType.Error, 2000373);
                return ProfManProfilesRaw();
            }
            catch (System.TypeLoadException ex)
            {
                ClientAppLogging.Log("Exception in ProfManProfilesInstance. TypeLoadException. Re-register DLLs and try again.", ex, TraceEventType.Error, 2000373);
                return ProfManProfilesRaw();
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in ProfManProfilesInstance. Unexpected Type. Re-register DLLs and try again.", ex, TraceEventType.Error, 2000373);
                return ProfManProfilesRaw();
            }
        }

        /// <summary>
        /// Creates a new COM instance on every call, using the type that ProfManClassType resolves.
        /// A null result is turned into a COMException so that ProfManProfilesInstance retries it
        /// like any other COM failure.
        /// </summary>
        private static ProfMan.Profiles ProfManProfilesRaw()
        {
            ProfMan.Profiles Profiles = (ProfMan.Profiles)Activator.CreateInstance(ProfManClassType);

            if (Profiles == null)
            {
                throw new System.Runtime.InteropServices.COMException("(ProfMan.Profiles)Activator.CreateInstance(ProfManClassType) returned null");
            }

            // Reading Count makes a COM call, so a broken instance can already throw here, before
            // it is returned.
            ClientAppLogging.Log(String.Format("Created ProfMan.Profiles instance containing {0} profiles", Profiles.Count), TraceEventType.Verbose);

            return Profiles;
        }

        /// <summary>
        /// Copies a PST file and returns true only when the copy finishes. File.Copy is called
        /// without overwrite, so an existing destination file makes the copy fail. That failure,
        /// like a missing source or a denied path, is logged and gives false.
        /// </summary>
        public bool CopyPST(string sourcePSTPath, string destPSTPath)
        {
            bool result = false;

            try
            {
                File.Copy(sourcePSTPath, destPSTPath);
                result = true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception copying a PST from {0} to {1}", sourcePSTPath, destPSTPath),
                    ex, TraceEventType.Error, 2000483);
            }

            return result;
        }

        /// <summary>
        /// Adds a PST store at PSTPath to the session, passing type and name straight through to
        /// AddPSTStore. It returns null instead of throwing when the store cannot be created or is
        /// not an RDOPstStore.
        /// </summary>
        private RDOPstStore CreateNewPST(RDOSession session, string PSTPath, int type, string name)
        {
            RDOPstStore pstStore = null;
            try
            {
                pstStore = (RDOPstStore)session.Stores.AddPSTStore(PSTPath, type, name);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception creating a new PST at the path {0}", PSTPath),
                    ex, TraceEventType.Error, 2000482);
            }

            return pstStore;
        }



        /// <summary>
        /// Provisions the Outlook profile newProfileName and returns true on success. On failure it
        /// returns false and sets reason to a message built from the exception. Success can still
        /// leave reason holding text written by FindProfileByName. When automationIsAlreadyStarted
        /// is true the caller owns the automation loop, and this method neither starts nor stops
        /// it.
        /// </summary>
        public bool CreateProfile(string newProfileName, string userName, string password,
            string emailAddress, string server, string proxy,
            bool serverIsConnectionPoint, bool cacheModeOff,
            string sourceProfileName, out string reason, bool automationIsAlreadyStarted = false)
        {
            bool result = false;
            reason = "";

            UpdateProgress(Properties.Resources.UpdateProgress_Creating_new_connection_to_Office_365_The_program_will_enter_your_Office_365_credentials_so_you_dont_have_to,
                0.5, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            ClientAppLogging.Log(String.Format("Profile creation data. User: {0} Server: {1} Proxy: {2} EmailAddress: {3} CacheMode: {4}",
                userName, server, proxy, emailAddress, cacheModeOff ? "Off" : "On"),
                TraceEventType.Verbose);

            // onDemand records that this call started the automation loop, so the finally block
            // stops only a loop it started itself.
            bool onDemand = false;
            if (false == automationIsAlreadyStarted)
            {
                StartWindowsAutomationLoop(false);
                onDemand = true;
            }

            ProfMan.Profile newProfile = null;
            try
            {
                ClientAppLogging.Log(String.Format("Create new profile for Office 365 named '{0}' if it doesn't exist", newProfileName), TraceEventType.Verbose);

                ProfMan.Profiles Profiles = GetProfManProfiles();

                // A profile that already has the target name is treated as an unvalidated leftover
                // and is deleted before anything is created. That lets the Add below use the name
                // freely.
                ProfMan.Profile orphanProfile = FindProfileByName(Profiles, newProfileName, out reason);
                if (orphanProfile != null)
                {
                    UpdateProgress(String.Format(Properties.Resources.UpdateProgress_Removing_unvalidated_existing_profile_0, orphanProfile.Name),
                        0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);


                    DeleteExistingProfile(orphanProfile);

                    SafeReleaseComObject(orphanProfile);
                }

                // The copy path runs only when the target name contains "_copy_". If the source
                // name is empty, the source is not found, or the copy fails, newProfile stays null
                // and a fresh profile is added below instead.
                if (newProfileName.Contains("_copy_"))
                {
                    // If source profile is provided, copy that to create the target profile instead of
                    // creating a brand new one
                    if (String.IsNullOrEmpty(sourceProfileName))
                    {
                        ClientAppLogging.Log(String.Format("The source profile name is null, so we're unable to copy it to new profile"), TraceEventType.Warning);
                    }
                    else
                    {
                        string profileMessage = "";
                        ProfMan.Profile sourceProfile = FindProfileByName(Profiles, sourceProfileName, out profileMessage);

                        ClientAppLogging.Log(String.Format("Copy source profile '{0}' to new profile '{1}'", sourceProfileName, newProfileName),
                            TraceEventType.Verbose);

                        if (sourceProfile != null)
                        {
                            try
                            {
                                // The copied profile keeps the source's services, so
                                // ConfigureProfile runs with repairMode true to rewrite them for
                                // the new account. cacheModeOff is inverted into the cacheModeOn
                                // parameter.
                                newProfile = sourceProfile.Copy(newProfileName);

                                ClientAppLogging.Log(String.Format("Copied source profile '{0}' to new profile '{1}'", sourceProfileName, newProfileName),
                                    TraceEventType.Verbose);

                                if (newProfile != null)
                                {
                                    ClientAppLogging.Log(String.Format("'Repair' new profile copy '{0}'", newProfileName), TraceEventType.Verbose);

                                    ConfigureProfile(newProfile, newProfileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, !cacheModeOff, true);
                                }
                            }
                            catch (Exception e)
                            {
                                ClientAppLogging.Log(String.Format("Exception when copying source profile '{0}' to new profile '{1}'", sourceProfileName, newProfileName),
                                    e, TraceEventType.Error, 7575757);

                                // A copy that was made but could not be configured is deleted and
                                // newProfile reset to null. Creating the profile from scratch then
                                // uses the same name.
                                if (newProfile != null)
                                {
                                    DeleteExistingProfile(newProfile);
                                    newProfile = null;
                                }
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Could not find source profile '{0}' to copy to new profile", sourceProfileName),
                                TraceEventType.Verbose);
                        }
                    }
                }

                // Create new profile
                if (newProfile == null)
                {
                    UpdateProgress(String.Format(Properties.Resources.UpdateProgress_Creating_new_profile_0, newProfileName), 0.4, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                    // Flags of 0 and the two false arguments are passed through unchanged to
                    // ProfMan's Add. The second retry below uses the same values.
                    int profileFlags = 0;

                    try
                    {
                        // The short pauses before and after Add are kept around every Add in this
                        // method.
                        Thread.Sleep(200);
                        newProfile = Profiles.Add(newProfileName, false, false, profileFlags);
                        Thread.Sleep(200);

                        ClientAppLogging.Log(String.Format("Added profile '{0}'", newProfile.Name), TraceEventType.Verbose);
                    }
                    catch (System.ArgumentException ex)
                    {
                        // Argument: is not valid profile name  <-- This occurs if the profile already exists within the Outlook registry and 
                        //                                          redemption class does not yet know it exists (because there have been
                        //                                          no objects accessed that reference the associated class)
                        // Possible cause is when the profile has just been removed.

                        Profiles = GetProfManProfiles();
                        // Recovery for "not a valid profile name": a fresh collection is loaded
                        // and the existing profile is looked up by name. If it is found,
                        // configuration continues on that profile. Only when it is not found does
                        // the method throw, wrapping the original exception.
                        newProfile = FindProfileByName(Profiles, newProfileName, out reason);

                        if (newProfile == null)
                        {
                            string message = String.Format("Exception adding the new office 365 Outlook profile '{0}'. User may be not have required permissions.", newProfileName);
                            ClientAppLogging.Log(message, ex, TraceEventType.Error, 757575);
                            throw new System.Exception(message, ex);
                        }

                        // Whether the found profile is the default only changes the log text. Both
                        // branches go on to configure it.
                        if (SafeGetDefault(newProfile))
                        {
                            ClientAppLogging.Log("Exception adding the new office 365 Outlook profile because it apparently already exists and is the default.",
                                ex, TraceEventType.Error, 757575);
                        }
                        else
                        {
                            ClientAppLogging.Log("Exception adding the new office 365 Outlook profile because it apparently already exists, but was missed earlier in this method.",
                                ex, TraceEventType.Error, 757575);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        ClientAppLogging.Log(String.Format("Exception adding the new office 365 Outlook profile '{0}'. Try again with new profiles object.", newProfileName),
                            ex, TraceEventType.Error, 757575);

                        // Try again to create the profile using a new profiles object
                        Profiles = GetProfManProfiles();
                        
                        // The second Add attempt is not protected. If it throws, the exception
                        // goes to the outer catch, which fails the whole operation.
                        newProfile = Profiles.Add(newProfileName, false, false, profileFlags);

                        Thread.Sleep(200);
                        ClientAppLogging.Log(String.Format("Added profile '{0}'", newProfile.Name), TraceEventType.Verbose);
                    }

                    ClientAppLogging.Log(String.Format("Profile '{0}' will be configured to be cachemode: {1}", newProfileName, cacheModeOff ? "Off" : "On"),
                        TraceEventType.Verbose);

                    try
                    {
                        // A COMException during configuration gets one full retry: delete the
                        // profile, add it again and configure again. Any other exception is logged
                        // and rethrown to the outer handler.
                        ConfigureProfile(newProfile, newProfileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, !cacheModeOff);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        ClientAppLogging.Log(String.Format("COMException occurred while configuring Profile '{0}' ", newProfileName),
                            e, TraceEventType.Error);
                        ClientAppLogging.Log(String.Format("Configuration of Profile '{0}' will be attempted again after exception ", newProfileName),
                            e, TraceEventType.Error);

                        Thread.Sleep(200);

                        try
                        {
                            if (newProfile != null)
                            {
                                DeleteExistingProfile(newProfile);
                            }

                            // If this Add throws, newProfile still refers to the profile deleted
                            // just above, and ConfigureProfile is called with it anyway.
                            newProfile = Profiles.Add(newProfileName, false, false, 0);
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log(String.Format("Profile '{0} could not be added, but try to configure profile it again anyway.", newProfileName),
                            ex, TraceEventType.Error);
                        }

                        // A second failure here is not caught locally and goes to the outer catch,
                        // which deletes the profile and builds the reason.
                        ConfigureProfile(newProfile, newProfileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, !cacheModeOff);
                    }
                    catch(System.Exception e)
                    {
                        ClientAppLogging.Log(String.Format("Exception occurred while configuring Profile '{0}'. Rethrow it.", newProfileName), e, TraceEventType.Error);
                        throw e;
                    }

                    UpdateProgress(Properties.Resources.UpdateProgress_Completed_profile_and_connection_setup_for_Office_365_O365, 0.99, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                }


                ClientAppLogging.Log(String.Format("Office 365 Outlook profile '{0}' is provisioned and ready", newProfileName), TraceEventType.Verbose);

                // Reached on both paths: when the copy succeeded and when a profile was added and
                // configured.
                result = true;
            }
            catch (System.Exception e)
            {
                ClientAppLogging.Log("Exception provisioning the new office 365 Outlook profile.", e,
                        TraceEventType.Error, 757575);

                if (e.InnerException != null)
                {
                    ClientAppLogging.Log(String.Format("Error while creating the Office 365 profile {0} for {1} ({2}). {3}. ", newProfileName, userName, emailAddress, e.Message),
                        e.InnerException, TraceEventType.Error, 2000441);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("Error while creating the Office 365 profile {0} for {1} ({2}).", newProfileName, userName, emailAddress),
                        e, TraceEventType.Error, 2000442);
                }

                // Removes whatever profile this call left behind, so a failed run does not leave a
                // half-configured profile under the target name.
                if (newProfile != null)
                {
                    DeleteExistingProfile(newProfile);
                }

                // This is the message you'll see at the end of the migrate run if you don't fix the issue
                // and it fails to create the profile
                reason = "Failure to create profile due to exception: " + e.ToString() +
                    (e.InnerException != null ? e.InnerException.ToString() : "");

                // The checks run in order and only the first match replaces the generic reason.
                // "cancelled" is looked for in the outer message, and the other markers in the
                // inner exception's message. For example, an inner message containing both
                // "MAPI_E_NETWORK_ERROR" and "WSAECONNRESET" gets the MAPI_E_NETWORK_ERROR text.
                if (e.Message.Contains("cancelled"))
                {
                    reason = "Failure to create profile due to repeated credentials dialogs which were cancelled resulting in MAPI_E_NETWORK_ERROR. " +
                        "This can be caused by invalid Office 365 credentials, missing Office patches, or network issues.";
                }
                else if (e.InnerException != null && e.InnerException.Message.Contains("interface not supported"))
                {
                    reason = "Failure to create profile due to exception interface not supported. This can be caused by Click2Run problem.";
                    // Along with setting the reason, this case changes machine state by writing
                    // Office registry settings.
                    OfficeHelper.AddOffice2013RegistrySettings();
                }
                else if (e.InnerException != null && e.InnerException.Message.Contains("MAPI_E_NETWORK_ERROR"))
                {
                    reason = "Failure to create profile due to exception MAPI_E_NETWORK_ERROR. This can be caused by missing Office patches or network issues.";
                    // For network-type failures, the DNS host entries for the proxy are logged to
                    // help diagnose the problem.
                    ClientAppLogging.Log(SharedOperations.ListDNSHostEntries(proxy), TraceEventType.Verbose);
                }
                else if (e.InnerException != null && e.InnerException.Message.Contains("WSAECONNRESET"))
                {
                    reason = "Failure to create profile due to exception WSAECONNRESET. The reason is unknown, but may be related to GAL Lookup via NSPI or another network issue. " +
                        "It can also be caused by the mailbox being hidden in the address book.";
                    ClientAppLogging.Log(SharedOperations.ListDNSHostEntries(proxy), TraceEventType.Verbose);
                }
            }
            finally
            {

                // Runs on success and on failure alike, so a loop started by this call is always
                // stopped before it returns.
                if (onDemand)
                {
                    StopWindowsAutomationLoop(true);
                    onDemand = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Logs where the default OST file of the profile lies, graded by case-insensitive
        /// substring. A path containing "appdata" is logged as Information. One containing "progra"
        /// is logged as a warning about a bad location. Anything else is logged as a warning marked
        /// ***INTERESTING***. Every exception, including a null path from
        /// GetDefaultOSTPathOnProfile, is logged and swallowed.
        /// </summary>
        private void LogOSTPath(string userName, string password)
        {
            try
            {
                string ostPath = "";
                
                ostPath = GetDefaultOSTPathOnProfile(userName, password);
                
                if (ostPath.ToLower().Contains("appdata"))
                {
                    ClientAppLogging.Log(String.Format("New Exchange Profile Ost file path is at '{0}'", ostPath), TraceEventType.Information);
                }
                else if (ostPath.ToLower().Contains("progra"))
                {
                    ClientAppLogging.Log(String.Format("The new Outlook profile was created in a bad location '{0}'.", ostPath), TraceEventType.Warning);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("***INTERESTING*** New Exchange Profile Ost file path is at '{0}'", ostPath), TraceEventType.Warning);
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log("Unable to log new profile location.", e, TraceEventType.Error, 2000449);
            }
        }


        /// <summary>
        /// Walks the services of the profile using 1-based COM indexing and returns the first whose
        /// ServiceName matches exactly. With no match it returns the last service seen that has
        /// more than three providers, or null. For example, with services A (2 providers), B (5)
        /// and C (4) and no name match, it returns C.
        /// </summary>
        private static Service FindServiceByName(Profile destinationProfile, string serviceName)
        {
            ProfMan.Service fallbackService = null;

            ProfMan.Services services = destinationProfile.Services;

            for (int counter = 1; counter <= services.Count; counter++)
            {
                ProfMan.Service service = services[counter];

                if (service.ServiceName == serviceName)
                {
                    return service;
                }

                if (service.Providers.Count > 3)
                {
                    fallbackService = service;
                }
            }

            return fallbackService;
        }
        /// <summary>
        /// Returns the first provider whose ResourceType equals resourceType, or null. A provider
        /// that throws while being cast or read is skipped silently, and the loop goes on with the
        /// next index.
        /// </summary>
        private static ProfMan.Provider FindProviderByResourceType(ProfMan.Service service, int resourceType)
        {
            ProfMan.Providers objProviders = service.Providers;

            for (int counter = 1; counter <= objProviders.Count; counter++)
            {
                try
                {
                    ProfMan.Provider provider = (ProfMan.Provider)objProviders[counter];

                    if (provider.ResourceType == resourceType)
                    {
                        return provider;
                    }
                }
                catch (Exception)
                {

                }
            }

            return null;
        }

        /// <summary>
        /// Chooses a configuration path by Outlook version. A version string starting with "16",
        /// such as "16.0.x", takes the 2016 path and then opens the new profile. Any other version,
        /// such as "15.0.x", takes the pre-2016 path without opening it. All arguments, including
        /// repairMode, are passed through unchanged.
        /// </summary>
        private void ConfigureProfile(ProfMan.Profile targetProfile, string profileName, string userName, string emailAddress, string server, string proxy, bool serverIsConnectionPoint, bool cacheModeOn,
            bool repairMode = false)
        {
            if (GetOutlookVersionThroughRedemption().StartsWith("16"))
            {
                this.Configure2016Profile(targetProfile, profileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, repairMode);
                OpenNewProfile(profileName);
            }
            else
            {
                this.ConfigurePre2016Profile(targetProfile, profileName, userName, emailAddress, server, proxy, serverIsConnectionPoint, cacheModeOn, repairMode);
            }
        }


    }
}
