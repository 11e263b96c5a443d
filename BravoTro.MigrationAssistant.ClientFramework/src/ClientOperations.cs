/*
 * Collects the client-side operations of a migration tool as static members of one class: cached
 * access to persisted client state and migration settings, lookups of the current Windows
 * identity, autodiscover checks that reconcile server and proxy values, machine inventory, and the
 * sending of reports and diagnostic logs. Client state and migration data are loaded once through
 * PersistedClientData and kept in static fields. UpdateMigrationSettings,
 * SaveProfileAndStoreToMigrate and the other writers change those cached objects in place and then
 * call SaveDataToFile, so every caller shares one copy. CompileInventory feeds both the
 * authorization request and the diagnostics that CompleteLogRetrieval writes before it hands the
 * logs to SharedOperations.RetrieveLogs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Reflection;
using CV.GLL.Common;
using GALLANIX.Common.Types;
using Microsoft.Win32;
using System.IO;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Common;
using GALLANIX.Common;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.Helpers.Storage;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.ReportingAPI;
using BravoTro.MigrationAssistant.Helpers;
using System.Security.Principal;

namespace BravoTro.MigrationAssistant.ClientFramework
{
    /// <summary>
    /// Every member is static, so the cached data objects and the flags below are shared by the
    /// whole process rather than held per instance.
    /// </summary>
    public class ClientOperations
    {
        /// <summary>
        /// Cache the session data in memory.
        /// </summary>
        private static ClientStateData _ClientStateData;
        /// <summary>
        /// Cached migration data. ClientMigrationDataInMemory fills it only while it is null, and
        /// RefreshClientMigrationDataInMemory replaces it unconditionally.
        /// </summary>
        private static ClientMigrationData _ClientMigrationData;

        /// <summary>
        /// Three-state cache for IsSupportedOutlookInstalled: null means not yet evaluated, and any
        /// other value is the last result, returned until a caller asks for re-evaluation.
        /// </summary>
        public static bool? _IsSupportedOutlookInstalled;

        /// <summary>
        /// Public mutable counter with a starting value of 3; this class only initializes it and
        /// never reads or changes it.
        /// </summary>
        public static int maxRemainingTimesToReopenLoginScreen = 3;

        /// <summary>
        /// Starts at DateTime.MinValue, which is earlier than any real clock time.
        /// </summary>
        public static DateTime nextTimeToReopenLoginScreen = DateTime.MinValue;

        /// <summary>
        /// Scheduled migration DateTime. This is the currently configued migration time on the account
        /// </summary>
        public static DateTime _ScheduledMigrationDateTime = DateTime.MinValue;

        /// <summary>
        /// Marked volatile so that a write from one thread is seen by reads on other threads, such
        /// as the delegate that KeepDisplayAliveWhileActivityInProgress passes to
        /// PresentationMode.StayAwake.
        /// </summary>
        private static volatile bool _activityInProgress = false;

        #region ClientState

        /// <summary>
        /// Provides quick access to client state data cached in memory.
        /// </summary>
        public static ClientStateData ClientStateDataInMemory
        {
            get
            {
                if (_ClientStateData == null)
                {
                    // Lazy load on first access. Afterwards the same object is returned, and
                    // nothing in this class reloads it, so changes on disk made outside this
                    // object are not picked up.
                    _ClientStateData = PersistedClientData.GetClientStateData();
                }
                return _ClientStateData;
            }
        }

        public static ClientMigrationData RefreshClientMigrationDataInMemory
        {
            get
            {
                // Always reloads from PersistedClientData and replaces the cache, so later reads
                // through ClientMigrationDataInMemory return this fresh object and not the one
                // held before.
                _ClientMigrationData = PersistedClientData.GetClientMigrationData();
                return _ClientMigrationData;
            }
        }

        /// <summary>
        /// Provides quick access to client migration data cached in memory.
        /// </summary>
        public static ClientMigrationData ClientMigrationDataInMemory
        {
            get
            {
                if (_ClientMigrationData == null)
                {
                    _ClientMigrationData = PersistedClientData.GetClientMigrationData();
                }

                return _ClientMigrationData;
            }
        }

        public static void DeleteSensitiveDataFromStoredSettings()
        {
            // Works on the cached object, so the blanked passwords also become visible to any code
            // still holding that instance. GetCurrentAutodiscoverInformation and
            // AdoptNewAutodiscoverSettings refuse to run when Password365 is empty on settings
            // taken from it.
            var migData = ClientMigrationDataInMemory;
            ConfigurationSettings configSettings = migData.MigrationSettings.ConfigurationSettings;
            configSettings.Password365 = string.Empty;
            configSettings.SourcePassword = string.Empty;
            // Persists the cleared values; without this call the passwords would still be stored
            // and only the in-memory copy would be blank.
            migData.SaveDataToFile();
            ClientAppLogging.Log("Sensitive data cleared", TraceEventType.Verbose);
        }

        public static void AddPasswordInformationToResultsDict(ConfigurationSettings configSettings, DetailedResults resultsDict)
        {
            // AddOrUpdate overwrites any existing entry under each key, so repeated calls leave
            // one value per key. Password365 is stored here as given, next to the user name and
            // address, and Reason is always the fixed validation text.
            resultsDict.AddOrUpdate("Password", configSettings.Password365);
            resultsDict.AddOrUpdate("UserName365", configSettings.UserName365);
            resultsDict.AddOrUpdate("EmailAddress", configSettings.EmailAddress365);
            resultsDict.AddOrUpdate("Reason", "Password validated");
        }

        public static bool IsSupportedOutlookInstalled(bool reevaluate)
        {
            // The first call, or any call with reevaluate true, re-queries OfficeHelper. Every
            // other call returns the cached value, so a change in installed software is only seen
            // after a re-evaluation.
            if (_IsSupportedOutlookInstalled == null || reevaluate)
            {
                _IsSupportedOutlookInstalled = OfficeHelper.IsOutlookVersionAt2007OrHigher();
                bool result = OfficeHelper.IsOutlookPathPresent();
            }
            return _IsSupportedOutlookInstalled.Value;
        }

        /// <summary>
        /// Returns whether the there is an active session running.
        /// </summary>
        public static bool AUserIsCurrentlySignedIntoApp
        {
            get
            {
                return ClientStateDataInMemory.SignedIn;
            }
        }

        public static bool UserMigrationHasCompleted
        {
            get
            {
                // Completion is looked up by CurrentWindowsUserName. If the user name cannot be
                // read, the lookup uses the literal "Unknown User" as its key.
                return ClientStateDataInMemory.IsUserMigrationCompleted(CurrentWindowsUserName);
            }
        }

        /// <summary>
        /// True if the user has not selected a profile and no profile is available on the system
        /// </summary>
        /// <returns></returns>
        public static bool AreZeroProfilesAvailable()
        {
            // Trace: ProfileToMigrate empty and ProfilesAvailable "0" gives true.
            // ProfilesAvailable "2" or empty gives false. Any selected profile gives false,
            // whatever the count. The comparison is an exact string match, so "00" does not count
            // as zero.
            if (string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate))
            {
                if (string.IsNullOrEmpty(ClientStateDataInMemory.ProfilesAvailable))
                {
                    return false;
                }

                if (ClientStateDataInMemory.ProfilesAvailable == "0")
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns whether the user has been through the profile and datafile selection wizards and configured 
        /// a profile and datafile for use
        /// </summary>
        /// <returns></returns>
        public static bool IsProfileAndDataFileConfigured()
        {
            // A stored count of exactly "0" counts as configured even when no profile or store was
            // chosen, so a machine with no profiles is not sent back through the selection
            // wizards.
            if (!string.IsNullOrEmpty(ClientStateDataInMemory.ProfilesAvailable))
            {
                if (ClientStateDataInMemory.ProfilesAvailable == "0")
                {
                    return true;
                }
            }

            // did we save a selected profile name and users name?
            if (string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate) || string.IsNullOrEmpty(ClientStateDataInMemory.StoreToMigrate))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns whether the given profile and store are the ones already saved.
        /// </summary>
        /// <returns></returns>
        public static bool AreProfileAndDataFileSaved(string newProfileName, string newStoreName)
        {
            // Plain ordinal string equality. Two nulls compare equal, so an unsaved selection
            // matches a call that passes null for both names.
            if (ClientStateDataInMemory.ProfileToMigrate == newProfileName && ClientStateDataInMemory.StoreToMigrate == newStoreName)
                return true;

            return false;
        }

        #endregion ClientState

        #region User Information

        /// <summary>
        /// Returns the current user home folder path
        /// </summary>
        public static string CurrentUserRootFolder
        {
            get
            {
                try
                {
                    // ExpandEnvironmentVariables leaves an undefined variable in place as literal
                    // text, so a missing HOMEDRIVE yields a string that still contains
                    // "%HOMEDRIVE%" rather than an empty string. Only an exception falls through
                    // to the empty result below.
                    return Environment.ExpandEnvironmentVariables(@"%HOMEDRIVE%%HOMEPATH%");
                }
                catch (Exception)
                {
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the current user SID
        /// </summary>
        public static string CurrentUserSID
        {
            get
            {
                try
                {
                    // Any exception while reading the identity or its SID value, including a null
                    // User, is swallowed and the literal "Unknown SID" is returned.
                    WindowsIdentity identity = WindowsIdentity.GetCurrent();
                    return identity.User.Value;
                }
                catch (Exception)
                { }
                return "Unknown SID";
            }
        }

        /// <summary>
        /// Returns the current Windows user name.
        /// </summary>
        public static string CurrentWindowsUserName
        {
            get
            {
                try
                {
                    // Exceptions fall back to the literal "Unknown User", which
                    // UserMigrationHasCompleted then uses as its lookup key.
                    return Environment.UserName;
                }
                catch (Exception)
                { }
                return "Unknown User";
            }
        }

        /// <summary>
        /// Returns windows computer user domain.
        /// </summary>
        public static string CurrentUserDomainName
        {
            get
            {
                try
                {
                    string domain = Environment.UserDomainName;
                    // An empty domain name is reported as the literal "NoAD". If reading the
                    // domain throws, the user name is returned instead of a domain, so callers
                    // cannot tell the two cases apart by format.
                    if (string.IsNullOrEmpty(domain))
                    {
                        return "NoAD";
                    }

                    return domain;
                }
                catch (Exception)
                {
                    return Environment.UserName;
                }
            }
        }
        #endregion

        /// <summary>
        /// Retrieves the 'unique' identifier created by the Outlook Setuo Assistant application
        /// </summary>
        /// <returns></returns>
        public static Guid GetUserToken()
        {
            // Nothing is cached here; each call goes back to PersistedClientData.GetUserData for
            // the token.
            return PersistedClientData.GetUserData().UserToken;
        }

        /// <summary>
        /// Retrieves the 'unique' identifier created by the Outlook Setuo Assistant application
        /// </summary>
        /// <returns></returns>
        public static Guid GetPCToken()
        {
            return PersistedClientData.GetUserData().PCToken;
        }

        /// <summary>
        /// Retrieves the Windows user stored in the user data
        /// </summary>
        /// <returns></returns>
        public static string GetWindowsUser()
        {
            return PersistedClientData.GetUserData().WindowsUser;
        }

        /// <summary>
        /// Returns whether a client side data file exists
        /// </summary>
        /// <returns></returns>
        public static bool UserDataFileExists()
        {
            return PersistedClientData.UserDataFileExists();
        }

        public static bool HasSelectedProfileAndStore()
        {
            // Only the profile name is checked. Unlike IsProfileAndDataFileConfigured, a missing
            // store name still counts as selected.
            return !string.IsNullOrEmpty(ClientStateDataInMemory.ProfileToMigrate);
        }
     
        private static bool shouldRetryError(string resultString)
        {
            // Matches "404" anywhere in the text, so "HTTP 404 Not Found" and "4040" both return
            // true. Null returns false.
            if (resultString != null && resultString.Contains("404"))
                return true;
            return false;
        }

        /// <summary>
        /// Registers (or unregisters) the COM DLL with regsvr32 and waits for it; true when
        /// regsvr32 succeeded.
        /// </summary>
        public static bool RegisterDLL(string dllPath, bool unregister = false)
        {
            using Process proc = new Process();
            string cmd = "regsvr32";

            string args;

            // The /s switch keeps regsvr32 silent, and /u switches it to unregistering. The
            // switches come before the quoted path.
            if (!unregister)
            {
                args = "/s ";
            }
            else
            {
                args = "/u /s ";
            }

            // Quoting keeps paths with spaces as one argument. Example: "C:\Program Files\x.dll"
            // with unregister false gives the arguments /s  "C:\Program Files\x.dll", with two
            // spaces that regsvr32 ignores.
            args += " \"" + dllPath + "\"";

            ClientAppLogging.Log(string.Format("Execute {0} {1}", cmd, args), TraceEventType.Verbose);

            proc.StartInfo = new ProcessStartInfo(cmd)
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false,
                Arguments = args
            };
            // Start throws if regsvr32 cannot be launched, and the exception reaches the caller
            // because nothing here catches it. The using declaration disposes the process when the
            // method returns.
            proc.Start();
            // Blocks without a timeout until regsvr32 exits. An exit code of 0 means success; any
            // other code yields false.
            proc.WaitForExit();
            return proc.ExitCode == 0;
        }

        public static ClientMigrationData UpdateMigrationSettings(UserMigrationSettings newMigrationSettings, MigrationStoreCollection migrationStoreCollection = null)
        {
            // Copies the new values onto the cached migration data rather than replacing it, so
            // other holders of that cached object see the update and fields not copied here keep
            // their values.
            ClientMigrationData migData = ClientMigrationDataInMemory;
            UserMigrationSettings existingMigrationSettings = migData.MigrationSettings;
            existingMigrationSettings.PreReqs = newMigrationSettings.PreReqs;

            ConfigurationSettings nconfigSettings = newMigrationSettings.ConfigurationSettings;
            // Server and proxy are copied only when both new values are non-empty. This keeps
            // earlier values, for example ones found by autodiscover, when the incoming settings
            // carry none or only one of them.
            if (!string.IsNullOrEmpty(nconfigSettings.ProxyServer) && !string.IsNullOrEmpty(nconfigSettings.ServerURL))
            {
                existingMigrationSettings.ConfigurationSettings.ProxyServer = nconfigSettings.ProxyServer;
                existingMigrationSettings.ConfigurationSettings.ServerURL = nconfigSettings.ServerURL;
            }
            existingMigrationSettings.ConfigurationSettings.Password365 = nconfigSettings.Password365;
            existingMigrationSettings.ConfigurationSettings.EmailAddress365 = nconfigSettings.EmailAddress365;
            // Dots are replaced so that a name such as "Work.Mail" is stored as "Work_Mail". A
            // null ProfileName throws here, after PreReqs, passwords and address have already
            // changed in memory but before anything is saved.
            string newProfileName = nconfigSettings.ProfileName.Replace(".", "_");
            existingMigrationSettings.ConfigurationSettings.ProfileName = newProfileName;
            existingMigrationSettings.ConfigurationSettings.UserName365 = nconfigSettings.UserName365;
            // The scheduled date is kept in three places: the migration data, its configuration
            // settings and the static _ScheduledMigrationDateTime set a few lines below.
            migData.MigrationDate = nconfigSettings.ScheduledMigrationDate;
            existingMigrationSettings.ConfigurationSettings.ScheduledMigrationDate = nconfigSettings.ScheduledMigrationDate;
            existingMigrationSettings.ConfigurationSettings.MinutesOfInactivity = nconfigSettings.MinutesOfInactivity;
            existingMigrationSettings.ConfigurationSettings.MaxWaitForInactivityMinutes = nconfigSettings.MaxWaitForInactivityMinutes;
            existingMigrationSettings.ConfigurationSettings.SourceEmailAddress = nconfigSettings.SourceEmailAddress;
            existingMigrationSettings.ConfigurationSettings.FirstName = nconfigSettings.FirstName;
            existingMigrationSettings.ConfigurationSettings.LastName = nconfigSettings.LastName;
            existingMigrationSettings.ConfigurationSettings.CacheModeOff = nconfigSettings.CacheModeOff;
            _ScheduledMigrationDateTime = nconfigSettings.ScheduledMigrationDate;
            existingMigrationSettings.ConfigurationSettings.SourceUserName = nconfigSettings.SourceUserName;
            existingMigrationSettings.ConfigurationSettings.SourcePassword = nconfigSettings.SourcePassword;
            existingMigrationSettings.ConfigurationSettings.Aliases = nconfigSettings.Aliases;
            existingMigrationSettings.ConfigurationSettings.SourceProfileName = nconfigSettings.SourceProfileName;
            existingMigrationSettings.ConfigurationSettings.SourceStoreName = nconfigSettings.SourceStoreName;
            existingMigrationSettings.ConfigurationSettings.MigrationSourceProtocol = nconfigSettings.MigrationSourceProtocol;
            existingMigrationSettings.ConfigurationSettings.AutoSetAutodiscoverRegistryKeys = nconfigSettings.AutoSetAutodiscoverRegistryKeys;
            existingMigrationSettings.ConfigurationSettings.CreateProfileWithNoCacheMode = nconfigSettings.CreateProfileWithNoCacheMode;
            existingMigrationSettings.ConfigurationSettings.DoNonDataScopeMigrationBeforeOpeningOutlook = nconfigSettings.DoNonDataScopeMigrationBeforeOpeningOutlook;
            existingMigrationSettings.ConfigurationSettings.CheckDestinationDuringPreCheck = nconfigSettings.CheckDestinationDuringPreCheck;
            existingMigrationSettings.ConfigurationSettings.KillOutlookIfItDoesNotClose = nconfigSettings.KillOutlookIfItDoesNotClose;
            existingMigrationSettings.ConfigurationSettings.UseExistingSessionOnDestination = nconfigSettings.UseExistingSessionOnDestination;
            existingMigrationSettings.ConfigurationSettings.CheckAddressBookForLegacyAddressesDuringOutlookClosed = nconfigSettings.CheckAddressBookForLegacyAddressesDuringOutlookClosed;
            existingMigrationSettings.ConfigurationSettings.CheckAddressBookAForLegacyAddressesPriorToAutocomplete = nconfigSettings.CheckAddressBookAForLegacyAddressesPriorToAutocomplete;
            existingMigrationSettings.ConfigurationSettings.CheckDestinationAutocompleteItemsForLegacyAddresses = nconfigSettings.CheckDestinationAutocompleteItemsForLegacyAddresses;
            existingMigrationSettings.ConfigurationSettings.CheckAutocompleteItemsInGAL = nconfigSettings.CheckAutocompleteItemsInGAL;
            existingMigrationSettings.ConfigurationSettings.CheckSharedFoldersDuringPrecheck = nconfigSettings.CheckSharedFoldersDuringPrecheck;
            existingMigrationSettings.ConfigurationSettings.ExtractADPassword365 = nconfigSettings.ExtractADPassword365;
            existingMigrationSettings.ConfigurationSettings.PromptForPassword = nconfigSettings.PromptForPassword;
            existingMigrationSettings.ConfigurationSettings.UsePasswordAPI = nconfigSettings.UsePasswordAPI;
            existingMigrationSettings.ConfigurationSettings.PWSyncOrder = nconfigSettings.PWSyncOrder;

            // The store collection is replaced only when one is passed. The default null keeps the
            // stored store settings.
            if (migrationStoreCollection != null)
            {
                existingMigrationSettings.ConfigurationSettings.StoreSettings = migrationStoreCollection;
            }

            // One save at the end persists all copied fields together; the returned object is the
            // same cached instance.
            migData.SaveDataToFile();
            return migData;
        }

        /// <summary>
        /// Local save of the profile and store selected for migration
        /// </summary>
        public static void SaveProfileAndStoreToMigrate(string ProfileToMigrate, string StoreToMigrate, string ProfilesAvailable)
        {
            // Writes go to the cached state object and are then saved, so AreZeroProfilesAvailable
            // and IsProfileAndDataFileConfigured see the new values at once. ProfilesAvailable is
            // kept as a string, and those checks treat exactly "0" as no profiles.
            ClientStateDataInMemory.ProfileToMigrate = ProfileToMigrate;
            ClientStateDataInMemory.StoreToMigrate = StoreToMigrate;
            ClientStateDataInMemory.ProfilesAvailable = ProfilesAvailable;
            ClientStateDataInMemory.SaveDataToFile();
        }

        /// <summary>
        /// Runs a full autodiscover and returns the server and proxy values returned
        /// </summary>
        /// <param name="configSettings"></param>
        /// <returns></returns>
        public static bool ValidateCredentialsByAutodiscovery(ConfigurationSettings configSettings, ref string reason, bool useDomain = false, string password = "")
        {
            Exception error = null;
            try
            {
                // An empty password argument means use Password365 from the settings, so callers
                // can validate a newly typed password without storing it first.
                if (string.IsNullOrEmpty(password))
                {
                    password = configSettings.Password365;
                }

                // A scratch settings object receives the discovered server and proxy through its
                // fields, which can be passed by ref. Keeping them apart from configSettings
                // allows a comparison before anything is overwritten.
                ConfigurationSettings c = new ConfigurationSettings();
                bool success = ClientAutodiscover.RetrieveAutodiscovery(configSettings.UserName365, password, configSettings.EmailAddress365, useDomain, ref c.ServerURL, ref c.ProxyServer, out reason, out error);

                if (success)
                {
                    if (!string.IsNullOrEmpty(c.ProxyServer) && !string.IsNullOrEmpty(c.ServerURL))
                    {
                        // Adopt only when the stored server and proxy are both empty. Trace:
                        // stored server "" and proxy "" with discovered "s1" and "p1" copies both
                        // and returns true. A stored server "s1" with an empty proxy is not
                        // adopted; it goes to the comparison below and fails on the proxy.
                        if (!string.IsNullOrEmpty(c.ServerURL) && string.IsNullOrEmpty(configSettings.ServerURL) && !string.IsNullOrEmpty(c.ProxyServer) && string.IsNullOrEmpty(configSettings.ProxyServer))
                        {
                            ClientAppLogging.Log(string.Format("Autodiscover returned a server value '{0}' and proxy '{1}' as from CRM", c.ServerURL, c.ProxyServer), TraceEventType.Verbose);
                            configSettings.ServerURL = c.ServerURL;
                            configSettings.ProxyServer = c.ProxyServer;
                            return true;
                        }
                        else
                        {
                            // Ordinal comparison of non-empty stored values: stored "s1" against
                            // discovered "s2" fails with a reason naming both. Only the server and
                            // proxy decide the result, and stored values are never changed in this
                            // branch.
                            if (c.ServerURL != configSettings.ServerURL)
                            {
                                reason = string.Format("Autodiscover returned a different server value '{0}' than was received from CRM '{1}'", c.ServerURL, configSettings.ServerURL);
                                if (error != null)
                                {
                                    ClientAppLogging.Log(reason, error, TraceEventType.Error, OutlookResults.ADServer);
                                }
                                else
                                {
                                    ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                                }
                                return false;
                            }

                            if (c.ProxyServer != configSettings.ProxyServer)
                            {
                                reason = string.Format("Autodiscover returned a different proxy value '{0}' than was received from CRM '{1}'", c.ProxyServer, configSettings.ProxyServer);
                                if (error != null)
                                {
                                    ClientAppLogging.Log(reason, error, TraceEventType.Error, OutlookResults.ADServer);
                                }
                                else
                                {
                                    ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                                }
                                
                                return false;
                            }

                            ClientAppLogging.Log(string.Format("Autodiscover returned same server value '{0}' and proxy '{1}' as from CRM", c.ServerURL, c.ProxyServer), TraceEventType.Verbose);

                            return true;
                        }
                    }
                    else
                    {
                        reason = "Autodiscover returned empty values.";
                        ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                        return false;
                    }
                }
                else
                {
                    // On a failed lookup, reason holds whatever RetrieveAutodiscovery put into its
                    // out parameter.
                    ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // An exception from the lookup or the logging returns false. reason then keeps the
                // last value assigned to it, so it can be the caller's original text if the
                // failure happened before the lookup.
                ClientAppLogging.Log("Exception ValidateCredentialsByAutodiscovery", ex, TraceEventType.Error, OutlookResults.ADValidateCredentialsByAutodiscovery);
                return false;
            }
        }

        public static bool AdoptNewAutodiscoverSettings(ClientMigrationData migData, ConfigurationSettings settings, ref string reason)
        {
            bool success = false;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(reason);

            string why = "";
            // If the domain publishes other SCP URLs, no lookup is attempted and the method
            // returns false. The SCP details go only into the local builder.
            if (AreSCPChangesRequired(ref why))
            {
                sb.AppendLine("SCP Changes may be reason for different settings");
                sb.AppendLine(why);
            }
            else
            {
                ClientAppLogging.Log("Retrieve new Autodiscover settings", TraceEventType.Verbose);
                if (string.IsNullOrEmpty(settings.UserName365) || string.IsNullOrEmpty(settings.Password365))
                {
                    reason = "Cannot perform autodiscover without profile credentials";
                    ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                }
                else
                {
                    Exception error;
                    // Server and proxy fields of settings are passed by ref, so the lookup writes
                    // straight into that object, even in the empty-value case below, and reason is
                    // overwritten by the lookup's message.
                    if (ClientAutodiscover.RetrieveAutodiscovery(settings.UserName365, settings.Password365, settings.EmailAddress365, false, ref settings.ServerURL, ref settings.ProxyServer, out reason, out error))
                    {
                        sb.AppendLine(reason);
                        // Both values must be non-empty to succeed. Otherwise the method returns
                        // false, and whatever the lookup wrote stays in settings in memory but is
                        // not saved.
                        if (string.IsNullOrEmpty(settings.ProxyServer) || string.IsNullOrEmpty(settings.ServerURL))
                        {
                            sb.AppendLine(string.Format("Values from autodiscover-s.outlook.com for user '{0}' are: '{1}' Proxy: '{2}'.", settings.UserName365, settings.ServerURL, settings.ProxyServer));
                            string msg = string.Format("autodiscover succeeded, but proxy and/or server is null/empty.", settings.ProxyServer, settings.ServerURL);
                            sb.AppendLine(msg);
                        }
                        else
                        {
                            success = true;

                            if (success)
                            {
                                // migData is saved after the values were written into settings.
                                // The saved file contains them only when settings is the object
                                // reachable from migData, for example
                                // migData.MigrationSettings.ConfigurationSettings.
                                migData.SaveDataToFile();
                                sb.AppendLine(string.Format("Values from autodiscover-s.outlook.com for user '{0}' are: '{1}' Proxy: '{2}' have been saved.", settings.UserName365, settings.ServerURL, settings.ProxyServer));
                            }
                        }
                    }
                    else
                    {
                        sb.AppendLine("RetrieveAutodiscovery failed: " + reason);
                    }
                }
            }

            return success;
        }

        public static bool GetCurrentAutodiscoverInformation(ConfigurationSettings configSettings, ref bool configSettingsChanged)
        {
            bool success = false;
            string reason = "";
            Exception error = null;

            // Local variables receive the lookup results, so configSettings is modified only when
            // both values came back non-empty.
            string proxy = string.Empty;
            string server = string.Empty;

            if (string.IsNullOrEmpty(configSettings.UserName365) || string.IsNullOrEmpty(configSettings.Password365))
            {
                reason = "Cannot perform autodiscover without profile credentials";
                ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
            }
            else
            {
                // Get the latest autodiscover settings
                
                if (ClientAutodiscover.RetrieveAutodiscovery(configSettings.UserName365, configSettings.Password365, configSettings.EmailAddress365, false, ref server, ref proxy, out reason, out error))
                {
                    if (string.IsNullOrEmpty(proxy) || string.IsNullOrEmpty(server))
                    {
                        reason = string.Format("RetrieveAutodiscovery succeeded, but proxy '{0}' or server '{1}' for some reasons are null/empty.", proxy, server);
                        ClientAppLogging.Log(reason, TraceEventType.Error, OutlookResults.ADServer);
                    }
                    else
                    {
                        success = true;

                        // Trace: stored "s1" and "p1" with discovered "s1" and "p2" overwrites
                        // both and sets the flag. Identical values leave the flag untouched. The
                        // flag is only ever set to true, so the caller must start it at false, and
                        // it can accumulate over several calls. Nothing is saved here.
                        if (server != configSettings.ServerURL || proxy != configSettings.ProxyServer)
                        {
                            configSettings.ServerURL = server;
                            configSettings.ProxyServer = proxy;
                            configSettingsChanged = true;
                        }
                    }
                }
                else
                {
                    ClientAppLogging.Log(reason, error, TraceEventType.Error, OutlookResults.ADServer);
                }
            }

            return success;
        }

        /// <summary>
        /// Returns whether an activity is currently in progress.
        /// </summary>
        public static bool IsActivityInProgress()
        {
            return _activityInProgress;
        }

        /// <summary>
        /// Sets whether an activity is currently in progress.
        /// </summary>
        public static bool ActivityInProgress
        {
            set
            {
                _activityInProgress = value;
            }
        }

        /// <summary>
        /// Keeps the display awake while an activity is in progress.
        /// </summary>
        private static void KeepDisplayAliveWhileActivityInProgress(object o)
        {
            // Passes IsActivityInProgress as a delegate, so StayAwake can poll the current flag
            // rather than a copy taken when the call was made. The 300 is forwarded as given.
            PresentationMode.StayAwake(IsActivityInProgress, 300);
        }

        /// <summary>
        /// Waits for user activity to cease before proceeding.
        /// </summary>
        public static bool WaitForUserInactivity()
        {
            try
            {
                ClientMigrationData migData = ClientMigrationDataInMemory;
                // Configured minute values are forwarded unchanged. A null MigrationSettings, or
                // any exception while reading the configuration, falls through to the fixed 5 and
                // 5 minute values below.
                if (migData.MigrationSettings != null)
                {
                    ConfigurationSettings config = migData.MigrationSettings.ConfigurationSettings;

                    int minInactivityMinutes = config.MinutesOfInactivity;
                    int maxWaitForInactivityMinutes = config.MaxWaitForInactivityMinutes;

                    return SharedOperations.WaitForUserInactivity(minInactivityMinutes, maxWaitForInactivityMinutes);
                }
            }
            catch { }

            // default to legacy timeout values where there is no config.
            return SharedOperations.WaitForUserInactivity(5, 5);
        }

        public static string GetPreviousProfileName()
        {
            return ClientStateDataInMemory.PreviousDefaultProfile;
        }

        public static void SavePreviousProfileName(string profileName)
        {
            // Like the other state writers, this updates the cached object and then persists it.
            ClientStateDataInMemory.PreviousDefaultProfile = profileName;
            ClientStateDataInMemory.SaveDataToFile();
        }

        public static bool AreSCPChangesRequired(ref string reason)
        {
            bool changesRequired = false;

            string domainName = "";
            // reason is cleared first, so it is empty whenever the method returns false.
            reason = "";
            if (ActiveDirectoryHelper.isActiveDirectoryDomain(ref domainName))
            {
                string isSCPadded = string.Empty;
                List<string> SCPUrls = new List<string>();
                // Changes are required only when the machine is in a domain and the helper reports
                // SCP URLs. The URL list and the added marker are then formatted into reason.
                if (ActiveDirectoryHelper.checkForNonOffice365SCPUrls(domainName, ref isSCPadded, ref SCPUrls))
                {
                    StringBuilder details = ActiveDirectoryHelper.ListSCPUrls(SCPUrls, isSCPadded);
                    reason = details.ToString();
                    changesRequired = true;
                }
            }

            return changesRequired;
        }
        /// <summary>
        /// Returns a comprehensive hardware and software inventory
        /// </summary>
        /// <returns></returns>
        public static PCInventory CompileInventory(ref bool RequiresPatch, ref bool RequiresServicePack, ref bool RequiresOutlook)
        {
            PCInventory inventory = new PCInventory();

            inventory.SystemType = MachineHelper.CurrentOSBitness;
            inventory.Image = Environment.MachineName;

            string domainName = "";
            bool isAD = ActiveDirectoryHelper.isActiveDirectoryDomain(ref domainName);
            inventory.ADDetected = isAD;

            if (isAD)
            {
                inventory.ADDomainName = domainName;

                string isSCPadded = string.Empty;
                List<string> SCPUrls = new List<string>();
                ActiveDirectoryHelper.checkForNonOffice365SCPUrls(domainName, ref isSCPadded, ref SCPUrls);

                // Notes starts as the SCP URL summary in a domain and empty otherwise, and a
                // missing-patch message may be appended to it later.
                inventory.Notes = ActiveDirectoryHelper.SCPUrlsToString(SCPUrls, isSCPadded);
            }
            else
            {
                inventory.ADDomainName = string.Empty;
                inventory.Notes = string.Empty;
            }

            inventory.OS = MachineHelper.CurrentOSString;

            try
            {
                string retrivedOutlookVersion = OfficeHelper.OutlookVersion;

                // Sentinel strings from OfficeHelper are mapped to readable labels. Only a version
                // outside those values gets the patch and service-pack checks.
                if (OfficeHelper.IsOutlookInstalled == false)
                {
                    inventory.OutlookVersion = "No Outlook";
                }
                else if (retrivedOutlookVersion == "0.0")
                {
                    inventory.OutlookVersion = "Not Configured";
                }
                else if (retrivedOutlookVersion == "0.1")
                {
                    inventory.OutlookVersion = "Not Compatible";
                }
                else if (retrivedOutlookVersion == "1.1")
                {
                    inventory.OutlookVersion = "Undetermined";
                }
                else
                {
                    inventory.OutlookVersion = retrivedOutlookVersion;

                    RequiresOutlook = !OfficeHelper.IsOutlookVersionAt2007OrHigher();

                    string missingPatchId = string.Empty;
                    if (OfficeHelper.IsPatchMissing(retrivedOutlookVersion, ref missingPatchId))
                    {
                        RequiresPatch = true;
                        inventory.PatchMissing = true;
                        // Appended with a trailing "; " so that several notes stay separable, for
                        // example "...SCP text...The following required Outlook patch is missing:
                        // KBx; ".
                        inventory.Notes += "The following required Outlook patch is missing: " + missingPatchId + "; ";
                    }

                    RequiresServicePack = DoesOutlookNeedUpdating(retrivedOutlookVersion);
                }

                string retrievedOfficeVersion = OfficeHelper.OfficeVersion;

                // An empty or "0.0" Office version falls back to the Outlook version string when
                // that is non-empty, even if it is itself a sentinel such as "0.1". Example:
                // Office "" with Outlook "15.0.4420" gives "15.0.4420 (32-bit)" or "(64-bit)".
                if (string.IsNullOrEmpty(retrievedOfficeVersion))
                {
                    if (!string.IsNullOrEmpty(retrivedOutlookVersion))
                    {
                        addBitnessAndLanguageToVersion(inventory, retrivedOutlookVersion);
                    }
                    else
                    {
                        inventory.OfficeVersion = "No Office";
                    }
                }
                else if (retrievedOfficeVersion == "0.0")
                {
                    if (!string.IsNullOrEmpty(retrivedOutlookVersion))
                    {
                        addBitnessAndLanguageToVersion(inventory, retrivedOutlookVersion);
                    }
                    else
                    {
                        inventory.OfficeVersion = "Not Configured";
                    }
                }
                else if (retrievedOfficeVersion == "0.1")
                {
                    inventory.OfficeVersion = "Not Compatible";
                }
                else if (retrievedOfficeVersion == "1.1")
                {
                    inventory.OfficeVersion = "Undetermined";
                }
                else
                {
                    addBitnessAndLanguageToVersion(inventory, retrievedOfficeVersion);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in CompileInventory", ex, TraceEventType.Error, OutlookResults.InventoryCompileFailure);
            }

            CPUInfo cpuInfo = MachineHelper.CPUInfo;

            inventory.RequestTime = DateTime.UtcNow;

            inventory.CPUType = cpuInfo.Architecture;
            inventory.CPUManufacturer = cpuInfo.Manufacturer;

            inventory.MemorySize = MachineHelper.MemorySize;
            inventory.AppVersion = AppSettings.AppVersion;
            // Uses the creation time of the folder that holds the running assembly, converted to
            // UTC.
            DateTime installationDate = Directory.GetParent(Assembly.GetExecutingAssembly().Location).CreationTime.ToUniversalTime();
            inventory.AppInstallationDate = installationDate;

            // Takes the drive letter from the local application data path.
            // "C:\Users\a\AppData\Local" gives "C". This sits outside any try, so an empty path
            // would throw to the caller.
            string systemDrive = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData).Substring(0, 1);
            inventory.DriveSpaceKB = (int)MachineHelper.GetDriveSpace(systemDrive);

            return inventory;
        }
      
        public static bool DoesOutlookNeedUpdating(string outlook_version)
        {
            bool needsUpdating = false;

            try
            {
                // expect these values like 12.1.101.101 MSO (14.0.4753)
                Version version = new Version(outlook_version.Split(new char[] {' '})[0]);

                // Build is the third component. Trace: 12.0.6500 gives 6500 < 6607, so true.
                // 14.0.7015 gives 7015 >= 6025, so false. A two-part value such as "12.0" has
                // Build -1 and so always counts as needing an update. Other major versions return
                // false.
                if (version.Major == 12)
                {
                    if (version.Build < 6607)
                    {
                        needsUpdating = true;
                    }
                }

                if (version.Major == 14)
                {
                    if (version.Build < 6025)
                    {
                        needsUpdating = true;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception: DoesOutlookNeedUpdating. ", ex, TraceEventType.Error, OutlookResults.ADServer);
            }

            return needsUpdating;
        }

        private static void addBitnessAndLanguageToVersion(PCInventory inventory, string officeVersion)
        {
            string language = OfficeHelper.GetUILanguageLCIDForCurrentUser().ToString();
            string bits = "";

            bool is64BitOutlook = OfficeHelper.Is64BitOutlook(officeVersion);

            if (is64BitOutlook)
            {
                bits = "(64-bit)";
            }
            else
            {
                bits = "(32-bit)";
            }

            inventory.OfficeVersion = officeVersion + " " + bits;

            // The language suffix is appended only when the LCID is not 1033. Example: "15.0" with
            // 1031 and 32-bit gives "15.0 (32-bit) [1031]". LanguageIDs is always set.
            if (language != "1033")
            {
                inventory.OfficeVersion += string.Format(" [{0}]", language);
            }

            inventory.LanguageIDs = language;
        }

        /// <summary>
        /// Queries ZentaFen as to whether this user is authorized to use the Desktop Tools Outlook Setup Aassistant
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <returns></returns>
        public static bool IsAuthorizedForOutlookSetupAssistant(string emailAddress, string password, ref string reason)
        {
            ClientAppLogging.Log("Collect PC Inventory information and send it to ZentaFen.", TraceEventType.Verbose);

            bool isSupportedOutlookVersion = true;
            bool requiresPatch = false;
            bool requiresServicePack = false;
            bool isAuthenticated = false;
            reason = string.Empty;

            try
            {
                // Inventory collection happens before the request is built, so its machine, Office
                // and domain fields travel with the authorization call.
                PCInventory inventory = CompileInventory(ref requiresPatch, ref requiresServicePack, ref isSupportedOutlookVersion);

                // Empty text fields are sent as "-" or, for the domain, as a fixed phrase, so the
                // service never receives blanks there. The upload speed is a constant 1.
                PayLoad payload = new PayLoad
                {
                    AdDomainName = (string.IsNullOrEmpty(inventory.ADDomainName)) ? "No ActiveDirectory Domain" : inventory.ADDomainName,
                    AppInstallationDate = string.Format("{0:MM/dd/yyyy HH:mm:ss}", inventory.AppInstallationDate),
                    AppVersion = inventory.AppVersion,
                    DriveSpaceKB = string.Format("{0}", inventory.DriveSpaceKB),
                    Image = (string.IsNullOrEmpty(inventory.Image)) ? "-" : inventory.Image,
                    LanguageIDs = (string.IsNullOrEmpty(inventory.LanguageIDs)) ? "-" : inventory.LanguageIDs,
                    MeasuredUploadSpeedKBPerSec = 1,
                    MemorySize = inventory.MemorySize,
                    Notes = (string.IsNullOrEmpty(inventory.Notes)) ? "-": inventory.Notes,
                    OfficeVersion = inventory.OfficeVersion,
                    OutlookVersion = inventory.OutlookVersion,
                    Os = inventory.OS,
                    PatchMissing = inventory.PatchMissing,
                    SystemType = inventory.SystemType
                };

                // The report carries the address and password, and only its payload is written to
                // the verbose log below.
                OutlookSetupReport report = new OutlookSetupReport(emailAddress, password, payload);

                ClientAppLogging.Log("Submit PC Inventory information", TraceEventType.Verbose);
                ClientAppLogging.Log(string.Format("{0}", (report as OutlookSetupReport).PayLoad.ToString()), TraceEventType.Verbose);
                SkoaActivationResponse response = ReportingAPIClient.PostOutlookSetupReportAndReceiveAuthorization(report);

                // An HTTP-level failure with no error text gets a fixed connection message, so
                // reason is never empty on this path.
                if (response.result == SkoaActivationErrorCode.SKOA_ERR_HTTP)
                {
                    isAuthenticated = false;
                    reason = response.error;
                    if (string.IsNullOrEmpty(reason))
                    {
                        reason = "We're unable to connect to the ZentaFen Server to validate your email address.";
                    }
                    ClientAppLogging.Log(string.Format("PostOutlookSetupReportAndReceiveAuthorization returned an HTTP error: {0} Message: {1}", response.status, response.message), TraceEventType.Error, OutlookResults.HttpServerError);

                    return isAuthenticated;
                }
                else if (response.result != SkoaActivationErrorCode.SKOA_ERR_NONE)
                {
                    isAuthenticated = false;
                    reason = response.error;
                    ClientAppLogging.Log(string.Format("PostOutlookSetupReportAndReceiveAuthorization returned an error. Result: {0} Error(Text): {1}", response.result, response.error), TraceEventType.Error, OutlookResults.HttpServerError);

                    return isAuthenticated;
                }

                isAuthenticated = true;
                reason = "Your address and password were successfully validated.";
                ClientAppLogging.Log(string.Format("PC Inventory information successfully submitted."), TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(string.Format("Exception PostOutlookSetupReportAndReceiveAuthorization."), ex, TraceEventType.Error, OutlookResults.HttpUnableToObtainAuthorization);

                isAuthenticated = false;
                reason = "Outlook Setup Assistant is unable to obtain authorization for use of this application.";
            }

            return isAuthenticated;
        }

        public static void SendIssueReport(IssueReport issueReport)
        {
            // Each sender forwards a label and its endpoint constant to SendReport, so
            // serialization, logging and error handling are the same for all three.
            SendReport("Issue report", issueReport, ApplicationConstants.ZentaFenAPIEndPoints.PostIssueReport);
        }

        public static void SendNoteOnIssueReport(string title, string note)
        {
            // An anonymous object is serialized, so its property names title and note shape the
            // JSON that is sent.
            SendReport("Note on issue report", new { title, note }, ApplicationConstants.ZentaFenAPIEndPoints.PostIssueReportNote);
        }

        public static void SendMigrationUpdate(MigrationUpdate migrationUpdate)
        {
            SendReport("Migration update", migrationUpdate, ApplicationConstants.ZentaFenAPIEndPoints.PostMigrationUpdate);
        }

        /// <summary>
        /// Writes the report as JSON into the client log and posts it to the service's endpoint.
        /// A failure is logged, never thrown.
        /// </summary>
        private static void SendReport(string kind, object report, string endpoint)
        {
            try
            {
                // The full JSON is written to the log at Information level before posting, so
                // everything in the report also lands in the client log.
                string json = report.ToJson();
                ClientAppLogging.Log(string.Format("{0}: {1}", kind, json), TraceEventType.Information);
                PostJsonHelper.CallPostMethod(json, endpoint);
            }
            catch (Exception ex)
            {
                // Serialization and posting errors are logged with the endpoint and swallowed, and
                // the caller gets no indication of failure.
                ClientAppLogging.Log(string.Format("Exception sending the {0} to '{1}'", kind, endpoint), ex, TraceEventType.Error, OutlookResults.HttpServerError);
            }
        }

        public static void ReportProfileAndStoreSelections(string profileName, string storeName, string storeType, int? selectedStoreSizeInKB, int? selectedStoreRulesCount, int? selectedProfileAdditionalConnectionsCount, int MaxRetriesToReportSelection)
        {
            // Only logs the selection. A null size formats as empty text, giving "size: '' KB".
            // The counts and retry limit are not used here.
            ClientAppLogging.Log(string.Format("Selected profile: '{0} and store: '{1}' type: '{2}' and size: '{3}' KB", profileName, storeName, storeType, selectedStoreSizeInKB), TraceEventType.Verbose);
        }

        /// <summary>
        /// Always reports success.
        /// </summary>
        /// <param name="businessRules"></param>
        /// <returns></returns>
        public static bool SendBusinessRules(BusinessRules businessRules)
        {
            return true;
        }

        public static bool CompleteLogRetrieval(string emailAddress, string resultCode, bool includeInventory=true, bool includeDebugInformation=true)
        {
            ClientAppLogging.Log(string.Format("LogRequested with {0}", resultCode), TraceEventType.Verbose);

            // The user's registry key is opened once and reused for the AppData lookups and the
            // registry dumps below.
            RegistryKey subKey = RegistryHelper.CurrentUserRegistryKey(false);

            string userLocalAppDataPath = RegistryHelper.GetUserAppDataPath(subKey, "Local AppData");

            // Each diagnostic section has its own try, so a failure in one still lets the
            // following sections and the final log retrieval run.
            if (includeInventory)
            {
                try
                {
                    StringBuilder logEventInventory = new StringBuilder();
                    logEventInventory.AppendLine();
                    logEventInventory.AppendLine("----------------------------------------------------------------------");
                    logEventInventory.AppendLine("Inventory");
                    logEventInventory.AppendLine("----------------------------------------------------------------------");

                    bool requiresPatch = false;
                    bool requiresServicePack = false;
                    bool requiresOutlook = false;

                    // Builds a fresh inventory. The three flags are needed only to satisfy the
                    // signature.
                    PCInventory inventory = ClientOperations.CompileInventory(ref requiresPatch, ref requiresServicePack, ref requiresOutlook);
                    logEventInventory.AppendLine(inventory.ToString());

                    logEventInventory.AppendLine("----------------------------------------------------------------------");

                    ClientAppLogging.Log(logEventInventory.ToString(), TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception adding inventory to log", ex, TraceEventType.Error, 0);
                }
            }

            if (includeDebugInformation)
            {
                try
                {
                    StringBuilder uninstallKeyList = new StringBuilder();

                    uninstallKeyList.AppendLine();
                    uninstallKeyList.AppendLine("----------------------------------------------------------------------");
                    uninstallKeyList.AppendLine("Uninstall keys:");
                    uninstallKeyList.AppendLine("----------------------------------------------------------------------");
                    OfficeHelper.GetUninstallKeyList(uninstallKeyList);
                    uninstallKeyList.AppendLine("----------------------------------------------------------------------");

                    ClientAppLogging.Log(uninstallKeyList.ToString(), TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception adding process list to log", ex, TraceEventType.Error, 0);
                }

                try
                {
                    StringBuilder processList = new StringBuilder();

                    processList.AppendLine();
                    processList.AppendLine("----------------------------------------------------------------------");
                    processList.AppendLine("Processes running:");
                    processList.AppendLine("----------------------------------------------------------------------");

                    Process[] processes = Process.GetProcesses();
                    foreach (Process proc in processes)
                    {
                        processList.AppendLine(string.Format("{0}", proc.ProcessName));
                    }

                    processList.AppendLine("----------------------------------------------------------------------");

                    ClientAppLogging.Log(processList.ToString(), TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception adding process item to log", ex, TraceEventType.Error, 0);
                }

                try
                {
                    StringBuilder events = new StringBuilder();
                    events.AppendLine();
                    events.AppendLine("----------------------------------------------------------------------");
                    events.AppendLine("Recent application events:");
                    events.AppendLine("----------------------------------------------------------------------");
                    // Reads 200 entries from the Application event log but only 20 from the System
                    // log.
                    EventLogHelper.GetRecentLogEvents(events, "Application", 200);
                    events.AppendLine("----------------------------------------------------------------------");

                    ClientAppLogging.Log(events.ToString(), TraceEventType.Verbose);

                    StringBuilder systemEvents = new StringBuilder();
                    systemEvents.AppendLine();
                    systemEvents.AppendLine("----------------------------------------------------------------------");
                    systemEvents.AppendLine("Recent system events:");
                    systemEvents.AppendLine("----------------------------------------------------------------------");

                    EventLogHelper.GetRecentLogEvents(systemEvents, "System", 20);
                    systemEvents.AppendLine("----------------------------------------------------------------------");

                    ClientAppLogging.Log(systemEvents.ToString(), TraceEventType.Verbose);
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log("Exception adding events to log", ex, TraceEventType.Error, 0);
                }

                // ZentaFen folder
                try
                {
                    ClientAppLogging.Log(ListOfFilesInDirectory(ProcessHelper.SKOAFolder32), TraceEventType.Verbose);
                }
                catch { }

                try
                {
                    // The 64-bit folder is listed only on a 64-bit operating system.
                    if (MachineHelper.Is64BitOperatingSystem())
                    {
                        ClientAppLogging.Log(ListOfFilesInDirectory(ProcessHelper.SKOAFolder64), TraceEventType.Verbose);
                    }
                }
                catch { }

                try
                {
                    // ListOfFilesInDirectory turns listing failures into returned text, so these
                    // surrounding try blocks mainly catch errors while building the path argument.
                    ClientAppLogging.Log(ListOfFilesInDirectory(Path.Combine(ProcessHelper.ProgramFolder, "ZentaFen\\sklquery")), TraceEventType.Verbose);
                }
                catch { }

                // User's AppData
                if (!string.IsNullOrEmpty(userLocalAppDataPath))
                {
                    try
                    {
                        ClientAppLogging.Log(ListOfFilesInDirectory(Path.Combine(userLocalAppDataPath, "Microsoft\\Outlook")), TraceEventType.Verbose);
                        ClientAppLogging.Log(ListOfFilesInDirectory(Path.Combine(userLocalAppDataPath, "Microsoft\\Outlook\\Offline Address Books")), TraceEventType.Verbose);
                    }
                    catch(Exception)
                    {
                        // do nothing, file listing is not critical
                    }
                }

                // User's roaming AppData
                try
                {
                    ClientAppLogging.Log(ListOfFilesInDirectory(Path.Combine(RegistryHelper.GetUserAppDataPath(subKey, "AppData"), "Microsoft\\Outlook")), TraceEventType.Verbose);
                }
                catch(Exception)
                {
                    // do nothing, file listing is not critical
                }

                //Outlook Policy Hive

                try
                {
                    StringBuilder outlookPolicyEntriesFound = new StringBuilder();
                    OfficeHelper.ReadOutlookPolicyKeys(subKey, outlookPolicyEntriesFound, "");
                    ClientAppLogging.Log(outlookPolicyEntriesFound.ToString(), TraceEventType.Verbose);
                }
                catch (Exception)
                { }

                try
                {
                    StringBuilder otherRegistryEntries = new StringBuilder();
                    OfficeHelper.ReadOtherRegistryEntries(subKey, otherRegistryEntries, "");
                    ClientAppLogging.Log(otherRegistryEntries.ToString(), TraceEventType.Verbose);
                }
                catch (Exception)
                { }

                // Network information
                try
                {
                    StringBuilder networkInformation = new StringBuilder();
                    string gateway = NetworkHelper.GetDefaultGatewayAsString();
                    networkInformation.AppendLine(gateway);
                    ClientAppLogging.Log(networkInformation.ToString(), TraceEventType.Verbose);
                }
                catch (Exception)
                {
                }

                try
                {
                    StringBuilder networkInformation = new StringBuilder();
                    string informationMessage = "";
                    bool autodiscoverRegistryKeysAreInPlace = OfficeHelper.HaveAutodiscoverRegistryKeysBeenSet(subKey, ref informationMessage);

                    networkInformation.AppendLine(informationMessage);
                    // Autodiscover registry values are dumped only when the helper reports them
                    // set. Its message is logged either way.
                    if (autodiscoverRegistryKeysAreInPlace)
                    {
                        OfficeHelper.ReadAutodiscoverRegistryKeys(subKey, networkInformation, "");
                    }
                    ClientAppLogging.Log(networkInformation.ToString(), TraceEventType.Verbose);
                }
                catch (Exception)
                {
                }
            }

            // Normalizing null to empty matters because Path.Combine throws on null but returns
            // the second part alone when the first is empty, in which case the log folder path is
            // the constant on its own.
            if (string.IsNullOrEmpty(userLocalAppDataPath))
            {
                userLocalAppDataPath = string.Empty;
            }
            // The result code is embedded after the "Zentafen/" prefix in the label passed on with
            // the logs.
            return SharedOperations.RetrieveLogs(Path.Combine(userLocalAppDataPath, ApplicationConstants.SKOAFolderPath), emailAddress, string.Format("Zentafen/{0}.", resultCode));
        }

        private static string ListOfFilesInDirectory(string directoryPath)
        {
            try
            {
                StringBuilder directoryListing = new StringBuilder();

                directoryListing.AppendLine();
                directoryListing.AppendLine("----------------------------------------------------------------------");
                directoryListing.AppendFormat("Files in '{0}'", directoryPath);
                directoryListing.AppendLine();
                directoryListing.AppendLine("----------------------------------------------------------------------");

                // The builder gets a header naming the folder, then the helper's listing, then a
                // closing rule.
                StorageHelper.FolderListingWithSizes(directoryPath, directoryListing, false, true);

                directoryListing.AppendLine("----------------------------------------------------------------------");

                return directoryListing.ToString();
            }
            catch (Exception ex)
            {
                // Failures become the returned text, with the exception message appended directly
                // after the quoted path and no separator, so the caller logs it instead of getting
                // an exception.
                return string.Format("Exception listing contents of folder '{0}'", directoryPath) + ex.Message;
            }
        }

        private static string GetUserLocalAppDataPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}
