using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Domain.Model;
using Microsoft.Win32;
using Redemption;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using Logging = BravoTro.MigrationAssistant.Helpers.Logging;

namespace MigrationEngine
{
    public partial class RedemptionEngine: IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Returns a Redemption RDO session based on a profile and credentials parameters.
        /// </summary>
        /// <param name="configuration">
        /// The configuration of the migration to use
        /// </param>
        /// <param name="tryToUseExistingOutlookSessionForDestinationSession">
        /// True to use existing Outlook sesison if it matches the destination profile name
        /// False to log-on with logon credentials from destProfileName and credentials.
        /// </param>
        /// <param name="userName">
        /// User name to use for the credentials list.
        /// </param>
        /// <param name="password">
        /// Password to use for the credentials list.
        /// </param>
        /// <param name="releaseDestinationProfileSession">
        /// False when an existing Outlook session was used.
        /// True when a new profile session was used.
        /// </param>
        /// <returns>
        /// The resulting RDO session.
        /// </returns>
        private RDOSession GetOffice365ProfileSession(
            Configuration configuration,
            bool tryToUseExistingOutlookSessionForDestinationSession,
            string userName,
            string password,
            out bool releaseDestinationProfileSession)
        {
            //Create a new session to use for this migration.
            RDOSession session = RedemptionLoader.new_RDOSession();
            releaseDestinationProfileSession = false;

            //Initialize the session wtih the credentials provided.
            session.Credentials.Add("*.onmicrosoft.com", userName, password);
            session.Credentials.Add("*.outlook.com", userName, password);

            string destProfileName = string.Empty;

            //Attempt to obtain an existing Outlook session
            if (tryToUseExistingOutlookSessionForDestinationSession && OutlookProcess.isOutlookOpen())
            {
                //Obtain an existing connection
                try
                {
                    Logging.ClientAppLogging.Log("Attempt to use existing Outlook session for new profile", TraceEventType.Verbose, 0);
                    var outlookApplicationType = Type.GetTypeFromCLSID((new Guid("0006F03A-0000-0000-C000-000000000046")));
                    dynamic olApp = Activator.CreateInstance(outlookApplicationType);

                    // Attaching the running client's MAPI object makes this session share that
                    // client's logon. The profile is checked next, because the client may be
                    // signed in to some other profile.
                    session.MAPIOBJECT = olApp.Session.MAPIOBJECT;

                    if (session.ProfileName != configuration.DestinationProfile)
                    {
                        Logging.ClientAppLogging.Log("Existing session for StartMigration is with profile '" + session.ProfileName + "' - which is not the destination profile '" + configuration.DestinationProfile + "'", TraceEventType.Verbose, 0);

                        // A fresh, unattached session is used here, so the logon block below runs
                        // for it. The credentials are added to it again, so the destination logon
                        // in this case uses them.
                        session = RedemptionLoader.new_RDOSession();
                        session.Credentials.Add("*.onmicrosoft.com", userName, password);
                        session.Credentials.Add("*.outlook.com", userName, password);
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log(
                            "Existing session for StartMigration is with profile '" + session.ProfileName + "' - which is the destination profile '" + configuration.DestinationProfile + "'", TraceEventType.Verbose, 0);
                    }
                }
                catch (Exception exc)
                {
                    Logging.ClientAppLogging.Log("Attempt to use Outlook session for StartMigration failed for profile '" + configuration.DestinationProfile + "'", exc, TraceEventType.Error, 7575757);
                    // Any failure while attaching, such as the instance not being creatable or its
                    // Session being unavailable, falls back to a fresh session. The method then
                    // signs in itself instead of aborting.
                    session = RedemptionLoader.new_RDOSession();
                    session.Credentials.Add("*.onmicrosoft.com", userName, password);
                    session.Credentials.Add("*.outlook.com", userName, password);
                }

                // This is only a log point. A non-null MAPIOBJECT here means the attached client
                // session was kept, so the logon block below is skipped.
                if (session.MAPIOBJECT != null)
                {
                    
                    Logging.ClientAppLogging.Log("Using Outlook session for StartMigration for profile '" + session.ProfileName + "'", TraceEventType.Verbose, 0);
                }
            }

            //Open a new session to the profile
            if (tryToUseExistingOutlookSessionForDestinationSession == false || session.MAPIOBJECT == null)
            {
                //Logon with the credentials and requested destination profile
                try
                {
                    // This is set before Logon so that the caller treats the session as its own to
                    // release, even if Logon throws partway through.
                    releaseDestinationProfileSession = true;

                    Logging.ClientAppLogging.Log(
                        "Logon to destination profile named '" + configuration.DestinationProfile + "'.", TraceEventType.Verbose, 0);
                    UpdateProgress("Accessing new mailbox", 0,  1, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);


                    // Long MAPI timeouts are switched off before Logon, because a destination
                    // mailbox that is still syncing can take a long time to answer.
                    session.MAPITimeoutShort = false; // To give Time for synching mails which may take long time. 
                    session.Logon(configuration.DestinationProfile);
                }
                catch (Exception exception)
                {
                    // Only MAPI_E_TIMEOUT and MAPI_E_CALL_FAILED get one retry after a 5-second
                    // pause. Any other logon error is wrapped and rethrown straight away. If the
                    // retry succeeds, execution carries on to the profile check below as normal.
                    if (exception.ToString().Contains("MAPI_E_TIMEOUT"))
                    {
                        Logging.ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile.", TraceEventType.Error, 2000345);
                        Thread.Sleep(5000);
                        try
                        {
                            Logging.ClientAppLogging.Log("Logon to destination profile after initial timeout .", TraceEventType.Error, 2000346);
                            session.Logon(configuration.DestinationProfile);
                        }
                        catch (Exception e)
                        {
                            if (e.ToString().Contains("MAPI_E_TIMEOUT"))
                            {
                                Logging.ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile second time.", TraceEventType.Error, 2000347);
                            }
                            else
                            {
                                Logging.ClientAppLogging.Log("Exception while signing in to new Outlook profile.", e, TraceEventType.Error, 2000347);
                            }

                            // After a second failure, the caller gets a generic exception. The
                            // underlying error is only recorded in the log written just above.
                            throw new Exception("Error logging in to the newly provisioned profile due to MAPI_E_TIMEOUT exception.");
                        }



                    }
                    else if (exception.ToString().Contains("MAPI_E_CALL_FAILED"))
                    {
                        Logging.ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile.", TraceEventType.Error, 2000345);
                        Thread.Sleep(5000);
                        try
                        {
                            Logging.ClientAppLogging.Log("Signing in to new profile after initial MAPI_E_CALL_FAILED.", TraceEventType.Error, 2000346);
                            session.Logon(configuration.DestinationProfile);
                        }
                        catch (Exception e)
                        {
                            if (e.ToString().Contains("MAPI_E_CALL_FAILED"))
                            {
                                Logging.ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile second time.", TraceEventType.Error, 2000347);
                            }
                            else
                            {
                                Logging.ClientAppLogging.Log("Exception while signing in to new Outlook profile second time.", e, TraceEventType.Error, 2000347);
                            }

                            throw new Exception("Error logging in to the newly provisioned profile due to MAPI_E_CALL_FAILED exception.");
                        }
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log("Error while signing in to new Outlook profile.", exception, TraceEventType.Error, 2000348);
                        throw new Exception("Error logging in to the newly provisioned profile.", exception);
                    }
                }
            }

            //Verify that we've successfully logged-in by attempting to access a property on the returned object (otherwise we crash later)
            destProfileName = SafeGetSessionProfileName(session);

            try
            {
                if (destProfileName.Equals(configuration.DestinationProfile))
                {
                    Logging.ClientAppLogging.Log("Verified opening of profile named: \"" + destProfileName + "\"", TraceEventType.Information, 0);
                }
                else
                {
                    //To address both cases of a current session with the wrong profile open, and a profile id not correctly logged into, sign out and back in again.
                    Logging.ClientAppLogging.Log(
                        "Wrong profile was opened as destination profile for migration. Was expecting: '" +
                        configuration.DestinationProfile + "' and got " + destProfileName + "."
                        , TraceEventType.Warning, 0);

                    Logging.ClientAppLogging.Log(
                        "Signing out of profile named '" + destProfileName + "'.", TraceEventType.Verbose, 0);

                    // Logoff runs only when this method did the logon. An attached client session
                    // belongs to the running client and is left signed in.
                    if (releaseDestinationProfileSession == true)
                    {
                        //We will attempt to resolve the destination profile session that was unexpected from an earlier Logon call.
                        Logging.ClientAppLogging.Log("Logoff destination session", TraceEventType.Verbose, 0);
                        session.Logoff();
                    }


                    //Reset Redemption to AVOID the use of the wrong session.
                    session = (RDOSession)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("29AB7A12-B531-450E-8F7A-EA94C2F3C05F")));
                    session.MAPITimeoutShort = false; // To give Time for synching mails which may take long time.

                    Logging.ClientAppLogging.Log(
                        "Signing in again to new profile named '" + configuration.DestinationProfile + "'.", TraceEventType.Verbose, 0);
                    session.Logon(configuration.DestinationProfile);
                    // The new session was logged on here, so the caller must release it whether or
                    // not the session started out attached.
                    releaseDestinationProfileSession = true;

                    //Check the profilename again after the Logon, this time throw an exception if it is still the wrong profile.
                    destProfileName = SafeGetSessionProfileName(session);
                    // This is the second and final check. A still-wrong profile after the fresh
                    // logon is treated as fatal.
                    if (destProfileName.Equals(configuration.DestinationProfile) == false)
                    {
                        throw new Exception("Wrong profile was opened as destination profile for migration. Was expecting: '" + configuration.DestinationProfile + "' and got " + destProfileName + ".");
                    }
                }
            }
            catch (Exception exc)
            {
                // Every failure in this block, including the wrong-profile exception thrown above,
                // is replaced by this one message. The original exception is kept only in the log.
                string message = "Error accessing destProfileName: " + configuration.DestinationProfile + " where intended profile was: " + destProfileName + ".";
                Logging.ClientAppLogging.Log(message, exc, TraceEventType.Error, 2000386);
                throw new Exception(message);
            }

            return session;
        }

        /// <summary>
        /// Returns the Exchange Mail Box Store of the DestinationProfile
        /// </summary>
        /// <param name="destinationProfileSession"></param>
        /// <returns></returns>
        private static RDOExchangeMailboxStore GetExchangeMailboxStoreFromSession(RDOSession destinationProfileSession)
        {
            string destProfileName = SafeGetSessionProfileName(destinationProfileSession);
            Logging.ClientAppLogging.Log(
                "Get Destination Exchange Stores for " + destProfileName + "", TraceEventType.Verbose, 0);
            // A missing store collection is fatal, because the migration has no default mailbox to
            // write to without it.
            RDOStores destinationStores = destinationProfileSession.Stores;
            if (destinationStores == null)
            {
                Logging.ClientAppLogging.Log("Null Stores on destinationProfileSession", TraceEventType.Error, 0);
                throw new Exception("Null Stores on profile " + destProfileName + ".");
            }

            Logging.ClientAppLogging.Log(
                "Get Destination Exchange Store Default from " + destinationStores.Count + " stores", TraceEventType.Verbose, 0);
            // SafeGetDefaultStore returns null instead of throwing, so a failure to read the
            // default store ends up in the null check below.
            RDOStore iDefaultStore = SafeGetDefaultStore(destinationStores);
            if (iDefaultStore == null)
            {
                Logging.ClientAppLogging.Log(
                    "Null DefaultStore on destinationProfileSession.Stores", TraceEventType.Error, 0);
                throw new Exception("Null DefaultStore on profile " + destProfileName + ".");
            }
            string destinationStoreName = SafeGetStoreName(iDefaultStore);

            Logging.ClientAppLogging.Log(
                "Destination Exchange Store Default: " + destinationStoreName + "", TraceEventType.Verbose, 0);
            // An empty default store name is logged together with every store in the profile, to
            // help diagnose which store was picked. The method still goes on to the type check
            // afterwards.
            if (string.IsNullOrEmpty(destinationStoreName))
            {
                // Redemption collections are indexed from 1, so the loop runs from 1 up to and
                // including Count.
                for (int storecount = 1; storecount <= destinationStores.Count; storecount++)
                {
                    Logging.ClientAppLogging.Log(
                        "Destination Exchange Store #" + storecount + ", " + SafeGetStoreName(destinationStores.Item(storecount)) + "", TraceEventType.Verbose, 0);
                }
            }

            Logging.ClientAppLogging.Log(
                "Cast Destination Exchange Store as RDOExchangeMailboxStore", TraceEventType.Verbose, 0);
            RDOExchangeMailboxStore DestinationExchangeStore = iDefaultStore as RDOExchangeMailboxStore;
            // The default store must be an Exchange mailbox store. A PST or other store type as
            // default stops the migration here, rather than failing later on Exchange-only
            // members.
            if ((iDefaultStore is RDOExchangeMailboxStore) == false)
            {
                Logging.ClientAppLogging.Log(
                    "Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed",
                    TraceEventType.Error, 0);
                throw new Exception("Cast of DestinationExchangeStore on destinationProfileSession.Stores.Default as RDOExchangeMailboxStore failed on profile " + destProfileName + ".");
            }

            Logging.ClientAppLogging.Log(
                "Obtained Destination Exchange Store using Default", TraceEventType.Verbose, 0);
            return DestinationExchangeStore;
        }

        /// <summary>
        /// Ensures the DestinationExchangeStore is cached mode state of isCacheModeOn.  Prevents unnecessary extra cached mode sync.  Update: We are also optionally re-logging in to ensure we are on the offline store.
        /// </summary>
        /// <param name="DestinationExchangeStore"></param>
        /// <param name="isCacheModeSupposedToBeOn"></param>
        /// <param name="destinationProfileSession"></param>
        /// <param name="destProfileName"></param>
        private static void SetCacheModeOnProfile(RDOExchangeMailboxStore DestinationExchangeStore, bool isCacheModeSupposedToBeOn, RDOSession destinationProfileSession, string destProfileName, bool returnNewSession = false)
        {
            // A null result means the cached state could not be read. In that case a set is still
            // attempted, because the current state is unknown.
            bool? isCachedMode = SafeGetIsCached(DestinationExchangeStore);
            if (isCachedMode == null)
            {
                Logging.ClientAppLogging.Log(
                     "Profile '" + destProfileName + "' CacheMode is currently: " + "undefined" + ", but will be reconfigured to be: " + ((isCacheModeSupposedToBeOn == true) ? "On" : "Off"), TraceEventType.Verbose, 0);
                SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
            }
            else if (isCachedMode == isCacheModeSupposedToBeOn)
            {
                Logging.ClientAppLogging.Log(
                    "Profile '" + destProfileName + "' CacheMode is currently: " + ((isCachedMode == true) ? "On" : "Off") + " and configured to be: " + ((isCacheModeSupposedToBeOn == true) ? "On" : "Off"), TraceEventType.Verbose, 0);
            }
            else
            {
                Logging.ClientAppLogging.Log(
                    "Profile '" + destProfileName + "' CacheMode is currently: " + ((isCachedMode == true) ? "On" : "Off") + ", but will be reconfigured to be: " + ((isCacheModeSupposedToBeOn == true) ? "On" : "Off"), TraceEventType.Verbose, 0);
                SafeSetIsCachedSession(DestinationExchangeStore, isCacheModeSupposedToBeOn, destinationProfileSession, destProfileName, returnNewSession);
            }
        }

        /// <summary>
        /// Attempts to access the ExchangeStore's StoreAccount securely so that if the account chosen is not for our associated user an exception would be handled...that does not seem to occur at the time of implementation.
        /// </summary>
        /// <param name="userName">
        /// The username of the mailbox we are attempting to return with extra checking against unexpected processing behavior.
        /// </param>
        /// <param name="DestinationExchangeStore">
        /// The select Exchange Store of the suggested account as a method to determine the account with.
        /// </param>
        /// <returns>
        /// The DestinationExchangeStore.StoreAccount
        /// </returns>
        private static RDOAccount GetDestinationAccount(string userName, RDOExchangeMailboxStore DestinationExchangeStore)
        {
            // The userName parameter is not consulted. The account is taken only from the store,
            // and null comes back when the store is null or reading StoreAccount fails.
            RDOAccount destinationAccount = null;
            try
            {
                if (DestinationExchangeStore != null)
                {
                    destinationAccount = DestinationExchangeStore.StoreAccount;
                }
                else
                {
                    Logging.ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount with null store", TraceEventType.Error, 7575757);
                }
            }
            catch (Exception ex)
            {
                Logging.ClientAppLogging.Log("Exception attempting to get DestinationExchangeStore.StoreAccount", ex, TraceEventType.Error, 7575757);
            }
            return destinationAccount;
        }

        /// <summary>
        /// Attempts to find maximum least discretion in the user selected account based on the search order.
        /// </summary>
        /// <param name="userName">
        /// Username of the mailbox we are looking for the Redemption Account object for.
        /// </param>
        /// <param name="destinationProfileSession">
        /// The active session that should contain the accounts associated with the given username
        /// </param>
        /// <returns>
        /// The preferred account for high fidelity data migrations to use.
        /// </returns>
        private static RDOAccount GetDestinationAccount(string userName, RDOSession destinationProfileSession)
        {
            RDOAccount destinationAccount = null;

            try
            {
                if (destinationProfileSession.Accounts == null)
                {
                    Logging.ClientAppLogging.Log("destinationProfileSession.Accounts is null", TraceEventType.Verbose, 0);
                }
                else
                {
                    RDOAccounts destinationAccounts = destinationProfileSession.Accounts;
                    int accountcount = destinationAccounts.Count;
                    Logging.ClientAppLogging.Log("destinationProfileSession has " + accountcount + " Accounts", TraceEventType.Verbose, 0);

                    // Accounts are indexed from 1. Every account is visited, and each match
                    // overwrites the previous one. The last matching account therefore wins, so an
                    // account named "Microsoft Exchange" that comes later replaces an earlier
                    // match on the user name, and the reverse is also true.
                    for (int acctcount = 1; acctcount <= accountcount; acctcount++)
                    {
                        RDOAccount currentDestinationAccount = destinationAccounts.Item(acctcount);

                        string currentAccountUserName = SafeGetAccountName(currentDestinationAccount);
                        // The comparison is ordinal and case-sensitive. An account name that
                        // differs from the user name only in letter case is skipped.
                        if (currentAccountUserName == userName)
                        {
                            destinationAccount = currentDestinationAccount;
                            Logging.ClientAppLogging.Log("Use destinationProfileSession account# " + acctcount + " name: " + currentAccountUserName + " as DestinationAccount", TraceEventType.Verbose, 0);
                            continue;
                        }
                        if (currentAccountUserName == "Microsoft Exchange")
                        {
                            //This is the default Microsoft Exchange Server
                            destinationAccount = currentDestinationAccount;
                            Logging.ClientAppLogging.Log("Use destinationProfileSession account# " + acctcount + " name: " + currentAccountUserName + " as DestinationAccount", TraceEventType.Verbose, 0);
                            continue;
                        }

                        Logging.ClientAppLogging.Log("Skip destinationProfileSession account# " + acctcount + " name: " + currentAccountUserName + " as DestinationAccount", TraceEventType.Verbose, 0);
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.ClientAppLogging.Log(
                    "Exception attempting to find DestinationAccount through accounts",
                    ex,
                    TraceEventType.Error, 7575757);
            }

            // Null is returned when the collection is null, when no account matches, or when
            // enumeration throws. Callers must handle all three.
            return destinationAccount;
        }

        /// <summary>
        /// Attempts to safely return the name(string) of the default profile.
        /// </summary>
        /// <param name="profiles">The profiles whose default profile name is returned</param>
        /// <returns></returns>
        private static string SafeGetDefaultProfileName(ProfMan.Profiles profiles)
        {
            try
            {
                if (profiles != null)
                {
                    if (profiles.DefaultProfile != null)
                    {
                        return profiles.DefaultProfile.Name;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.ClientAppLogging.Log(
                    "Exception getting default profile name", ex, TraceEventType.Error, 7575757);
            }
            // An empty string stands for both "no default profile" and "lookup failed".
            return string.Empty;
        }

        /// <summary>
        /// Safely returns the default store given the associated Stores object as a parameter
        /// </summary>
        /// <param name="destinationStores">The in memory representation of the stores associated with these </param>
        /// <returns></returns>
        private static RDOStore SafeGetDefaultStore(RDOStores destinationStores)
        {
            RDOStore destinationStore = null;
            try
            {
                // Errors are swallowed and logged, and null is returned instead. A null
                // destinationStores also ends up here, through the exception.
                destinationStore = destinationStores.DefaultStore;
            }
            catch (Exception ex)
            {
                Logging.ClientAppLogging.Log(
                    "Exception in SafeGetDefaultStore", ex, TraceEventType.Error, 7575757);
            }
            return destinationStore;
        }

        private static bool SafeSetIsCachedSession(RDOExchangeMailboxStore ExchangeStore, bool value, RDOSession session, string profileName, bool returnNewSession = false)
        {
            // The relogon happens only after the cached flag was actually written or confirmed. A
            // failed set leaves the session untouched.
            bool didSet = SafeSetIsCached(ExchangeStore, value);
            if (didSet)
            {
                try
                {
                    if (returnNewSession == true)
                    {
                        // Logging off and back on to the same profile, on the same session object,
                        // makes the session pick up the new cached setting. Any logoff or logon
                        // failure is only logged, and the method still returns true because the
                        // flag was set.
                        session.Logoff();

                        session.MAPITimeoutShort = false; // To give Time for synching mails which may take long time.

                        session.Logon(profileName);
                        Logging.ClientAppLogging.Log("Profile " + profileName + " store switched to cachemode: " + (value ? "On" : "Off") + " and new profile session created.", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log("Profile " + profileName + " store switched to cachemode: " + (value ? "On" : "Off") + ".", TraceEventType.Verbose, 0);
                    }
                }
                catch (Exception ex)
                {
                    Logging.ClientAppLogging.Log("Exception when attempting to logoff/logon session in SafeSetIsCached.", ex, TraceEventType.Error, 2000480);
                }
            }
            return didSet;

        }
        private static bool SafeSetIsCached(RDOExchangeMailboxStore ExchangeStore, bool value)
        {
            try
            {
                // The current value is read first so that the property is written only when it
                // differs. Writing it needlessly could start an unneeded cached-mode sync.
                bool isCachedMode = ExchangeStore.IsCached;

                if (!value)
                {
                    if (isCachedMode == true)
                    {
                        Logging.ClientAppLogging.Log("Set Exchange Store to cache mode off", TraceEventType.Verbose, 0);
                        ExchangeStore.IsCached = false;
                        Logging.ClientAppLogging.Log("Completed setting Exchange Store to cache mode off", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log("Exchange Store already set to cache mode off", TraceEventType.Verbose, 0);
                    }
                }
                else
                {
                    //Set cachemode back on.
                    if (!isCachedMode)
                    {
                        Logging.ClientAppLogging.Log("Set Exchange Store to cache mode on", TraceEventType.Verbose, 0);
                        ExchangeStore.IsCached = true;
                        Logging.ClientAppLogging.Log("Completed setting Exchange Store to cache mode on", TraceEventType.Verbose, 0);
                    }
                    else
                    {
                        Logging.ClientAppLogging.Log("Exchange Store already set to cache mode on", TraceEventType.Verbose, 0);
                    }
                }
                // True means the store ends up in the requested state, whether it was changed or
                // already matched. False means reading or writing the flag threw an exception.
                return true;
            }
            catch (Exception ex)
            {
                Logging.ClientAppLogging.Log("Exchange Store cache mode could not be set", ex, TraceEventType.Error, 7575757);
            }

            return false;
        }

        private static bool? SafeGetIsCached(RDOExchangeMailboxStore ExchangeStore)
        {
            // The name is fetched before the try block so that the log lines in the catch can
            // identify the store.
            string storeName = SafeGetStoreName(ExchangeStore as RDOStore);
            try
            {
                return ExchangeStore.IsCached;
            }
            catch (Exception ex)
            {
                // Only the log text differs between these branches. Every failure returns null,
                // and callers treat null as an unknown cached state.
                if (ex.Message.Contains("MAPI_E_FAILONEPROVIDER"))
                {
                    Logging.ClientAppLogging.Log("Exchange Store cache mode could not be determined for " + storeName + " because of MAPI_E_FAILONEPROVIDER error.", ex, TraceEventType.Error, 7575757);
                }
                else if (ex.Message.Contains("(.ost)"))
                {
                    Logging.ClientAppLogging.Log("Exchange Store cache mode could not be determined for " + storeName + " because of Exchange OST error.", ex, TraceEventType.Error, 7575757);
                }
                else
                {
                    Logging.ClientAppLogging.Log("Exchange Store cache mode could not be determined for " + storeName + "", ex, TraceEventType.Error, 7575757);
                }
            }

            return null;
        }
    }
}
