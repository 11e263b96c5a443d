using MigrationEngine.Properties;
using BravoTro.MigrationAssistant;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace MigrationEngine
{
    #region Interfaces

    // IMigrationEngine.cs holds the full contract; this four-event copy stays out of the build.
#if false
    public interface IMigrationEngine
    {
        #region Events
        event EventHandler OnUpdate;
        event EventHandler OnMilestone;
        event EventHandler OnError;
        event EventHandler OnMigrationComplete;
        #endregion
    }
#endif

    #endregion

    #region Main Program

    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        #region Definitions

        // Current number of tasks used to convert % remaining to task remaining for UI 
        private const int TOTAL_NUMBER_OF_MIGRATION_TASKS = 8;
        private const string ExchangePrimaryStore = ".ExchangePrimaryStore.";

        private string DeletedFolderID;       // Outlook folder ID for Deleted Items
        private string SentFolderID;          // Outlook folder ID for Sent Items
        /// <summary>
        /// Double.MaxValue serves as "no size limit" for mail bytes.
        /// </summary>
        private double noLimitToMailBytes = Double.MaxValue;
        private CultureInfo migrationCulture;

        #endregion

        #region Events

        public event EventHandler OnUpdate;
        public event EventHandler OnMilestone;
        public event EventHandler OnError;
        public event EventHandler OnMigrationComplete;

        #endregion

        #region Constructor

        //Pass in the language culture
        public RedemptionEngine(CultureInfo culture)
        {
            // A culture that cannot be applied is logged and the thread keeps its current UI
            // culture.
            try
            {
                if (culture != null)
                {
                    migrationCulture = culture;
                    // Resources.Culture is set along with the thread culture so resource strings
                    // follow the chosen language.
                    Thread.CurrentThread.CurrentUICulture = migrationCulture;
                    Resources.Culture = migrationCulture;

                    ClientAppLogging.Log(String.Format("MigrationEngine Culture set to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
                else
                {
                    ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
                }
            }
            catch (CultureNotFoundException cnfex)
            {
                // If the current Culture is an oddball, there's a possibility of a crash in this scenario.
                ClientAppLogging.Log(String.Format("MigrationEngine Unable to instantiate culture {0}", cnfex.InvalidCultureName), cnfex, System.Diagnostics.TraceEventType.Error, 7575757);
                ClientAppLogging.Log(String.Format("MigrationEngine Culture defaulting to {0}", Thread.CurrentThread.CurrentUICulture.Name), TraceEventType.Information, 0);
            }
        }
        #endregion

        #region Common methods

        /// <summary>
        /// Returns "0.0" if Redemption cannot be reached, and "1.1" if it returns a null or empty
        /// version. Constructing Version makes an unparsable string go to the log, but the raw
        /// string is still returned.
        /// </summary>
        private static string GetOutlookVersionThroughRedemption()
        {
            String version = "0.0";
            try
            {
                Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                version = session.OutlookVersion;
                Marshal.ReleaseComObject(session);
                _ = new Version(version);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception accessing outlook version", ex, TraceEventType.Error, 1000114);
            }
            if (String.IsNullOrEmpty(version))
            {
                version = "1.1";
            }
            return version;
        }

        public List<String> GetListOfProfiles(out String defaultProfile, bool skipBravoTroProfiles = true, bool useProfMan = true)
        {
            if (useProfMan)
            {
                return GetListOfProfilesUsingProfMan(out defaultProfile, skipBravoTroProfiles);
            }
            else
            {
                return GetListOfProfilesUsingRedemption(out defaultProfile, skipBravoTroProfiles);
            }
        }

        /// <summary>
        /// Builds the profile list with the default profile first, when one exists and was not
        /// generated by this tool. Returns an empty list if enumeration fails outright; a failure
        /// on one profile only skips that profile.
        /// </summary>
        private List<String> GetListOfProfilesUsingProfMan(out String defaultProfile, bool skipBravoTroProfiles = true)
        {
            // Get the default profile and store for comparison to the list.
            defaultProfile = String.Empty;
            List<string> profileList = new List<string>();
            ProfMan.Profiles profiles = ProfManProfiles;
            try
            {
                // When Outlook is set to prompt for a profile there is no default to honour, so
                // defaultProfile stays empty and only the loop below fills the list.
                if (!OfficeHelper.IsPickLogonProfile())
                {
                    String defaultProfileName = String.Empty;

                    if (profiles.Count > 0)
                    {

                        // Make sure we have something.
                        // <string userName, string serverName, string profileName>
                        try
                        {
                            defaultProfileName = profiles.DefaultProfile.Name;

                            if (!String.IsNullOrEmpty(defaultProfileName))
                            {
                                ClientAppLogging.Log(String.Format("Default profile found: {0}", defaultProfileName), TraceEventType.Verbose);
                                // A default profile the tool generated is neither returned as
                                // default nor added here; it can still be added by the loop below
                                // if skipBravoTroProfiles is false.
                                if (!IsProfileNameBravoTroGenerated(defaultProfileName))
                                {
                                    defaultProfile = defaultProfileName;
                                    profileList.Add(defaultProfileName);
                                }
                                else
                                {
                                    ClientAppLogging.Log(String.Format("Will not treat profile created by BravoTro as default: {0}", defaultProfileName), TraceEventType.Verbose);
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log(String.Format("PickLogonProfile is not set, but default profile is empty."), TraceEventType.Verbose);
                            }
                        }
                        catch (Exception ex)
                        {
                            ClientAppLogging.Log("Exception getting default profile", ex, TraceEventType.Error, 7575757);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("PickLogonProfile is not set and there are no profiles."), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(String.Format("PickLogonProfile is set. No default profile can be selected."), TraceEventType.Verbose);
                }
                // Add profiles and stores to the listbox.
                int iTotal = profiles.Count;
                // ProfMan collections are 1-based, so the loop runs from 1 through Count
                // inclusive; the count is read once before the loop.
                for (int iProfile = 1; iProfile <= iTotal; iProfile++)
                {
                    try
                    {
                        ProfMan.Profile profile = profiles[iProfile];
                        String strProfileName = profile.Name;
                        // Skips the profile already added as default so it is not listed twice;
                        // when no default was chosen, every profile goes through the BravoTro
                        // filter.
                        if ((!String.IsNullOrEmpty(defaultProfile) && strProfileName.Equals(defaultProfile)) == false)
                        {
                            if (skipBravoTroProfiles && IsProfileNameBravoTroGenerated(strProfileName))
                            {
                                ClientAppLogging.Log(String.Format("Skipping profile {0}.", strProfileName), TraceEventType.Verbose);
                            }
                            else
                            {
                                profileList.Add(strProfileName);
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        ClientAppLogging.Log(String.Format("Exception getting profile #{0}", iProfile), ex1, TraceEventType.Error, 7575757);
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in GetListOfProfiles", ex, TraceEventType.Error, 7575757);
            }
            // The profiles object is released whether or not enumeration threw, since every
            // exception above is caught.
            SafeReleaseComObject(profiles);
            profiles = null;
            return profileList;
        }

        /// <summary>
        /// Case-insensitive match on the name patterns the tool uses for profiles it creates. For
        /// example "Work_SK", "o365_user" and "Zentafen_O365 test" all match; null or empty returns
        /// false.
        /// </summary>
        static bool IsProfileNameBravoTroGenerated(String profileName)
        {
            if (String.IsNullOrEmpty(profileName))
            {
                return false; // What are you talking about?
            }
            // If the name ends with _SK, it came from us
            if (profileName.ToLower().EndsWith("_sk"))
            {
                return true;
            }
            if (profileName.ToUpper().Contains("O365_"))
            {
                return true;
            }
            if (profileName.ToUpper().Contains("ZENTAFEN_O365"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same contract as GetListOfProfilesUsingProfMan, built on Redemption instead. Redemption
        /// profile indexes are also 1-based.
        /// </summary>
        public List<String> GetListOfProfilesUsingRedemption(out String defaultProfile, bool skipBravoTroProfiles = true)
        {
            // Get the default profile and store for comparison to the list.
            defaultProfile = String.Empty;
            List<String> profileList = new List<String>();
            Redemption.RDOSession session = new Redemption.RDOSession();

            Redemption.RDOProfiles profiles = session.Profiles;
            try
            {
                // We might be in a rare state where we are not _actually_ choosing a default.
                if (!OfficeHelper.IsPickLogonProfile())
                {
                    String defaultProfileName = String.Empty;

                    if (profiles.Count > 0)
                    {

                        // Make sure we have something.
                        // <string userName, string serverName, string profileName>
                        try
                        {
                            // A failure reading the default name is swallowed; the empty-name
                            // branch below then logs it and no default is set.
                            defaultProfileName = session.Profiles.DefaultProfileName;
                        }
                        catch (Exception) { }
                        // The second check seems redundant, but there have been odd instances. Double check if you want.
                        if (!String.IsNullOrEmpty(defaultProfileName))
                        {
                            ClientAppLogging.Log(String.Format("Default profile found: {0}", defaultProfileName), TraceEventType.Verbose);
                            if (!IsProfileNameBravoTroGenerated(defaultProfileName))
                            {
                                defaultProfile = defaultProfileName;
                                profileList.Add(defaultProfileName);
                            }
                            else
                            {
                                ClientAppLogging.Log(String.Format("Will not treat profile created by BravoTro as default: {0}", defaultProfileName), TraceEventType.Verbose);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("PickLogonProfile is not set, but default profile is empty."), TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("PickLogonProfile is not set and there are no profiles."), TraceEventType.Verbose);
                    }
                }
                else
                {
                    ClientAppLogging.Log(String.Format("PickLogonProfile is set. No default profile can be selected."), TraceEventType.Verbose);
                }
                // Add profiles and stores to the listbox.
                for (int iProfile = 1; iProfile <= profiles.Count; iProfile++)
                {
                    String profileName = profiles.Item(iProfile);
                    // An exception while reading one profile name ends the whole loop through the
                    // outer catch, so the list may be partial.
                    if ((!String.IsNullOrEmpty(defaultProfile) && profileName.Equals(defaultProfile)) == false)
                    {
                        if (skipBravoTroProfiles && IsProfileNameBravoTroGenerated(profileName))
                        {
                            ClientAppLogging.Log(String.Format("Skipping profile {0}.", profileName), TraceEventType.Verbose);
                        }
                        else
                        {
                            profileList.Add(profileName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception in GetListOfProfiles", ex, TraceEventType.Error, 7575757);
            }
            SafeReleaseComObject(profiles);
            profiles = null;
            return profileList;
        }

        /// <summary>
        /// Creates an RDOSession, retrying once after a COMException. Before the retry, Outlook is
        /// started minimized if it is installed but not running, followed by a fixed 10-second
        /// wait. Any failure on the retry, or any other exception, reaches the caller.
        /// </summary>
        static Redemption.RDOSession SafeGetRDOSession()
        {
            try
            {
                Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                return session;
            }
            catch (System.Runtime.InteropServices.COMException comex)
            {
                ClientAppLogging.Log(String.Format("COMException in SafeGetRDOSession. Re-register DLLs and make sure Outlook is open"), comex, TraceEventType.Error, 2000379);
                // Odd - this usually means Outlook just hasn't been opened, and we say it could take up to a minute.
                // Really, we shouldn't get this because Migration Assistant opens Outlook and waits for Outlook before calling into RedemptionEngine
                // However, for unit tests and due dilligence, we will see if Outlook is even installed.
                if (OfficeHelper.IsOutlookPathPresent())
                {
                    // Is it open?
                    if (!OutlookProcess.isOutlookOpen())
                    {
                        // Is it open (for some reason it's not closed)
                        ClientAppLogging.Log("Opening Outlook - minimized", TraceEventType.Verbose);
                        if (!OutlookProcess.openOutlook(true))
                        {
                            ClientAppLogging.Log("SafeGetRDOSession failed and Could not open Outlook", TraceEventType.Verbose);

                        }
                        else
                        {
                            ClientAppLogging.Log("Opening Outlook minimized to create RDOSession", TraceEventType.Verbose);
                        }
                        // Let it progress.
                        Thread.Sleep(10000);
                    }
                }
                // Try again
                Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                return session;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in SafeGetRDOSession."), ex, TraceEventType.Error, 2000379);
                throw ex;
            }
        }

        /// <summary>
        /// Logs on to the Exchange mailbox with the given credentials only to read the cached-mode
        /// OST path of the Inbox store. Returns "Unknown" on any failure, or when the store is not
        /// an Exchange mailbox store.
        /// </summary>
        public String GetDefaultOSTPathOnProfile(String username, String password)
        {
            String ostPath = "Unknown";
            try
            {
                // Get everything set up.
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: create session", TraceEventType.Verbose);
                Redemption.RDOSession session = Redemption.RedemptionLoader.new_RDOSession();
                // Turns off the short MAPI timeout so the credentialed logon is not cut off early.
                session.MAPITimeoutShort = false;

                // Do the logon with the credentials for OST path info
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: Try to get logged on", TraceEventType.Verbose);
                session.LogonExchangeMailbox(username, password);
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: Logged on", TraceEventType.Verbose);

                // Get the Inbox
                Redemption.RDOFolder inbox = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);

                // Get the folder's store
                Redemption.RDOExchangeMailboxStore store = inbox.Store as Redemption.RDOExchangeMailboxStore;

                // We should ALSO check store type, but since LogonExchangeMailbox() can only get Exchange mailboxes...
                // Read the property and release the objects
                if (store != null)
                {
                    ostPath = store.OstPath;
                }
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: path: " + ostPath, TraceEventType.Verbose);
                SafeReleaseComObject(inbox);
                SafeReleaseComObject(session);
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: Logged off", TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to determine OST path", ex, TraceEventType.Warning);
                // This is more of a side check anyway
            }
            return ostPath;
        }

        /// <summary>
        /// Reads the OST path of the Inbox store on a session the caller already opened. The
        /// session is not released here. Returns an empty string when the store is not an Exchange
        /// mailbox store or when reading fails.
        /// </summary>
        private String GetOSTPathForDefaultInbox(Redemption.RDOSession session)
        {
            String ostPath = String.Empty;
            try
            {
                Redemption.RDOFolder inbox = session.GetDefaultFolder(Redemption.rdoDefaultFolders.olFolderInbox);

                // Get the folder's store
                Redemption.RDOExchangeMailboxStore store = inbox.Store as Redemption.RDOExchangeMailboxStore;

                // We should ALSO check store type, but since LogonExchangeMailbox() can only get Exchange mailboxes...
                // Read the property and release the objects
                if (store != null)
                {
                    ostPath = store.OstPath;
                }
                ClientAppLogging.Log("GetDefaultOSTPathOnProfile: path: " + ostPath, TraceEventType.Verbose);
                SafeReleaseComObject(inbox);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception attempting to determine OST path", ex, TraceEventType.Warning);
                // This is more of a side check anyway
            }
            return ostPath;
        }

        /// <summary>
        /// Returns ExceptionInProfileName instead of throwing when the profile name cannot be read;
        /// callers must treat that value as "unknown".
        /// </summary>
        private static String SafeGetSessionProfileName(Redemption.RDOSession session) // double check throws
        {
            String profileNameTemp = ExceptionInProfileName;
            try
            {
                profileNameTemp = session.ProfileName;
            }
            catch (Exception mex)
            {
                ClientAppLogging.Log(String.Format("Exception in SafeGetSessionProfileName()"), mex, TraceEventType.Verbose);
                // Stratosphere - is this "The file <path> cannot be found" again??
                IsFileNotFoundErrorValid(mex.Message);
            }
            return profileNameTemp;
        }

        /// <summary>
        /// Returns null when the store is null, has no account, or reading fails; it never throws.
        /// The catch only tells PST stores, where failure is expected, apart from other kinds in
        /// the log.
        /// </summary>
        private static Redemption.RDOAccount SafeGetStoreAccount(Redemption.RDOStore store, string storename) // double check throws
        {
            // store.Account is @#!* sensitive and unreliable, even if we watch the kind this just causes an exception.
            // You can’t trust store.StoreAccount either, but the likelihood is lower.
            // So just try call it, and if it fails don’t take the Offline store into account because it’s not there.
            Redemption.RDOAccount rdoAccount = null;
            if (store != null)
            {
                try
                {
                    // Only call this if it the object implements RDOAccount
                    var accountAsAObject = store.StoreAccount;
                    if (accountAsAObject != null)
                    {
                        ClientAppLogging.Log(String.Format("StoreAccount is not null in SafeGetStoreAccount() on {0}", storename), TraceEventType.Verbose);
                        // StoreAccount is read a second time; the first read only tested for null.
                        // This cast yields null when the object is not an RDOAccount.
                        rdoAccount = store.StoreAccount as Redemption.RDOAccount;
                        if (rdoAccount == null)
                        {
                            ClientAppLogging.Log(String.Format("StoreAccount is not an account object in SafeGetStoreAccount() on {0}. It's a {1}", storename, accountAsAObject.GetType().Name), TraceEventType.Verbose);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("StoreAccount is null in SafeGetStoreAccount() on {0}", storename), TraceEventType.Verbose);
                    }
                }
                catch (Exception ex)
                {
                    Redemption.TxStoreKind txStoreKind = Redemption.TxStoreKind.skUnknown;
                    try
                    {
                        txStoreKind = store.StoreKind;
                    }
                    catch { }
                    // Check this because PST stores can't do this
                    if (txStoreKind == Redemption.TxStoreKind.skPstUnicode ||
                        txStoreKind == Redemption.TxStoreKind.skPstAnsi)
                    {
                        ClientAppLogging.Log(String.Format("Can't get account on PST store '{0}'. {1}", storename, ex.Message), TraceEventType.Verbose);
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Exception in SafeGetStoreAccount() on non-PST store '{0}'", storename, txStoreKind.ToString()), ex, TraceEventType.Verbose);
                    }
                }
            }
            return rdoAccount;
        }

        /// <summary>
        /// Returns ExceptionInProfileName when the account name cannot be read, including when
        /// account is null.
        /// </summary>
        private static String SafeGetAccountName(Redemption.RDOAccount account)
        {
            String accountNameTemp = ExceptionInProfileName;
            try
            {
                accountNameTemp = account.Name;
            }
            catch (Exception ex)
            {
                // This can throw a CD372AB1-65C2-11CF-A9C3-00A0C9034920 error when we didn't expect it.
                ClientAppLogging.Log(String.Format("Exception in SafeGetAccountName()"), ex, TraceEventType.Verbose);
                // Don't check ButValidError here because we're calling the account name.
            }
            return accountNameTemp;
        }

        /// <summary>
        /// Reads store.Name with no kind detection. Returns "Null" for a null store and
        /// ExceptionInStore on failure.
        /// </summary>
        private static String SafeGetStoreNameImmediate(Redemption.RDOStore store)
        {
            if (store == null)
            {
                return "Null";
            }
            try
            {
                ClientAppLogging.Log(String.Format("Getting store name directly"), TraceEventType.Verbose);
                return store.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Timeout exception in SafeGetStoreName()"), ex, TraceEventType.Verbose);
                return ExceptionInStore;
            }
        }

        private static String SafeGetStoreName(Redemption.RDOStore store) // double check throws
        {
            // handle the obvious
            if (store == null)
            {
                return "Null";
            }

            try
            {
                ClientAppLogging.Log(String.Format("Call SafeGetStoreName to get storename"), TraceEventType.Verbose);
                return SafeGetStoreNameBase(store);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Timeout exception in SafeGetStoreName()"), ex, TraceEventType.Verbose);
                return ExceptionInStore;
            }
        }

        /// <summary>
        /// Returns "Null" for null input, "Not a valid store" for a non-RDOStore object, and
        /// ExceptionInStore when Name throws. A null or empty name becomes "". The store kind is
        /// read only for logging.
        /// </summary>
        static private String SafeGetStoreNameBase(Object storeObj)
        {
            // figure out what kind of store we have
            String storeNameTemp = "Null";

            if (storeObj == null)
            {
                ClientAppLogging.Log(String.Format("SafeGetStoreNameBase() - StoreObj is null - Returning StoreName: '{0}'", storeNameTemp), TraceEventType.Verbose);
                return "Null";
            }

            // we have at least one object - try to determine what kind
            Redemption.RDOStore store = storeObj as Redemption.RDOStore;
            if (store == null)
            {
                ClientAppLogging.Log(String.Format("SafeGetStoreNameBase() - StoreObj is not an RDOStore - It is an: '{0}'", storeObj.GetType().Name), TraceEventType.Verbose);
                return "Not a valid store"; // For sure this fails, and the calling method handles None of these.
            }

            storeNameTemp = ExceptionInStore;
            try
            {
                storeNameTemp = store.Name;
                if (String.IsNullOrEmpty(storeNameTemp))
                {
                    // This could present issues if the store name is null because we are storing these, and since we have to have at least 3 characters
                    storeNameTemp = "";
                    ClientAppLogging.Log(String.Format("SafeGetStoreNameBase() found a null store.Name and will replace it with blank"), TraceEventType.Verbose);
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in SafeGetStoreNameBase()"), ex, TraceEventType.Verbose);
                IsFileNotFoundErrorValid(ex.Message);
                // store didn't open
            }

            String storeKind = Redemption.TxStoreKind.skUnknown.ToString();
            try
            {
                storeKind = store.StoreKind.ToString();
                ClientAppLogging.Log(String.Format("SafeGetStoreNameBase() - Returning StoreName: '{0}' (store Kind: '{1}')", storeNameTemp, storeKind), TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("SafeGetStoreNameBase() - Returning StoreName: '{0}' (store Kind: '{1}')", storeNameTemp, ex.Message), TraceEventType.Verbose);
            }
            return storeNameTemp;
        }

        /// <summary>
        /// Sets storeKind to skUnknown before reading it, so the ref argument is never left at the
        /// caller's value. A store whose name could not be read is renamed by kind: a primary
        /// Exchange mailbox gets the ExchangePrimaryStore marker, and a Unicode PST gets
        /// ExceptionInStore plus " - PST". Any other kind keeps ExceptionInStore. Throws if store
        /// is null, because Name is read before anything else.
        /// </summary>
        private static String SafeGetStoreNameAndKind(Redemption.RDOStore store, ref Redemption.TxStoreKind storeKind) // double check throws
        {
            // figure out what kind of store we have
            String storeNameTemp = ExceptionInStore;
            try
            {
                storeNameTemp = store.Name;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in SafeGetStoreNameAndKind()"), ex, TraceEventType.Verbose);
                IsFileNotFoundErrorValid(ex.Message);
                // store didn't open
            }

            // Set to bogus value
            storeKind = Redemption.TxStoreKind.skUnknown;

            try
            {
                storeKind = store.StoreKind;
                // Give this a value if Redemption was bad and we still have an exception name as the store name.
                if (storeNameTemp == ExceptionInStore)
                {
                    if (storeKind == Redemption.TxStoreKind.skPrimaryExchangeMailbox)
                    {
                        storeNameTemp = ExchangePrimaryStore;
                    }
                    else if (storeKind == Redemption.TxStoreKind.skPstUnicode)
                    {
                        // Don't do .ost or it becomes the Access Store. This is bad because the SourceStore and the AccessStore have to match.
                        storeNameTemp = ExceptionInStore + " - PST";
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception in SafeGetStoreName() getting storeKind"), ex, TraceEventType.Verbose);
            }
            ClientAppLogging.Log(String.Format("SafeGetStoreNameAndKind() - Returning StoreName: '{0}' and Kind: '{1}'", storeNameTemp, storeKind.ToString()), TraceEventType.Verbose);
            return storeNameTemp;
        }

        /// <summary>
        /// Pulls the path out of a "The file &lt;path&gt; cannot be found" message and returns true
        /// only if that file is truly absent. It returns false when the file exists, when the
        /// message does not match, or when parsing fails.
        /// </summary>
        static bool IsFileNotFoundErrorValid(String str)
        {
            try
            {
                String begin = "The file ";
                String finish = " cannot be found";
                int end = str.IndexOf(finish);
                int start = str.IndexOf(begin);
                // The message must hold more than 19 characters before "The file " and more than
                // 10 between its start and " cannot be found"; shorter messages are treated as not
                // matching.
                if ((start > (begin.Length + 10)) && (end > (start + 10)))
                {
                    String path = str.Substring(start + begin.Length, end - start - begin.Length).Trim();

                    if (File.Exists(path))
                    {
                        ClientAppLogging.Log(String.Format("Bogus exception. File '{0}' exists", path), TraceEventType.Warning);
                        return false;
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("Valid exception. File '{0}' does not exist", path), TraceEventType.Warning);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(String.Format("Exception attempting to determine if file exists"), ex, TraceEventType.Warning);
            }
            return false;
        }

        /// <summary>
        /// Test if a profile is currently open in Outlook
        /// <param name="profileName">Name of the profile to test</param>
        /// </summary>
        private bool IsOutlookConnectedToProfile(string profileName)
        {
            // Checks the running Outlook instance, not a new logon. It is true only when Outlook
            // is in a cached-and-connected Exchange mode and its profile name matches exactly. Any
            // exception counts as not connected.
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    Redemption.rdoExchangeConnectionMode connectionMode;
                    Redemption.RDOSession session = new Redemption.RDOSession();

                    ClientAppLogging.Log(String.Format("Attempt to access existing session in IsProfileOpenInOutlook"), TraceEventType.Verbose);

                    Microsoft.Office.Interop.Outlook.Application app = new Microsoft.Office.Interop.Outlook.Application();
                    // Attaches Redemption to the MAPI session that Outlook already has open, so no
                    // new profile logon happens.
                    session.MAPIOBJECT = app.Session.MAPIOBJECT;
                    if (session.MAPIOBJECT != null)
                    {
                        connectionMode = session.ExchangeConnectionMode;
                        if (connectionMode == Redemption.rdoExchangeConnectionMode.olCachedConnectedFull ||
                            connectionMode == Redemption.rdoExchangeConnectionMode.olCachedConnectedHeaders ||
                            connectionMode == Redemption.rdoExchangeConnectionMode.olCachedConnectedDrizzle)
                        {
                            return session.ProfileName == profileName;
                        }
                    }
                }
                catch (Exception)
                {
                    // Consume any exception and continue on as though Outlook isn't connected
                }
            }
            return false;
        }

        /// <summary>
        /// Like IsOutlookConnectedToProfile but with no check on connection mode. connectionMode is
        /// set only when the names match, so on false the caller's value is left as it was.
        /// </summary>
        private bool IsProfileOpenInOutlook(String profileName, ref Redemption.rdoExchangeConnectionMode connectionMode)
        {
            if (OutlookProcess.isOutlookOpen())
            {
                try
                {
                    Redemption.RDOSession session = new Redemption.RDOSession();

                    ClientAppLogging.Log(String.Format("Attempt to access existing session in IsProfileOpenInOutlook"), TraceEventType.Verbose);

                    Microsoft.Office.Interop.Outlook.Application app = new Microsoft.Office.Interop.Outlook.Application();
                    session.MAPIOBJECT = app.Session.MAPIOBJECT;
                    if (session.ProfileName == profileName)
                    {
                        connectionMode = session.ExchangeConnectionMode;
                        ClientAppLogging.Log(String.Format("The profile '{0}' is currently open in Outlook {1}", profileName, connectionMode.ToString()), TraceEventType.Verbose);
                        return true;
                    }
                    else
                    {
                        ClientAppLogging.Log(String.Format("The profile '{0}' currently open in Outlook does not match '{1}'", session.ProfileName, profileName), TraceEventType.Verbose);
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    ClientAppLogging.Log(String.Format("Exception while attempting to access current profile in IsProfileOpenInOutlook."), ex, TraceEventType.Error, 7575757);
                    // Consume any exception and continue on as though Outlook isn't connected
                }
            }
            else
            {
                ClientAppLogging.Log(String.Format("Cannot access existing session in IsProfileOpenInOutlook"), TraceEventType.Verbose);
            }
            return false;
        }

        static Type _ProfManClassType;
        private static ProfMan.Profiles _Profiles;
        #endregion
    }
    #endregion

}
