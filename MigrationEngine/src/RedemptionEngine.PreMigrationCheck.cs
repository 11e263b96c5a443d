/*
 * Checks, before migration, whether Outlook data can be moved from a source profile to a
 * destination profile, and reports the result to the client. PreMigrationCheck opens two
 * Redemption RDO sessions. The source session is borrowed from a running Outlook when the profiles
 * match, and is logged on otherwise; the destination session is logged on with the supplied
 * credentials. It sorts the source stores by kind, picks the one whose name matches
 * storeToMigrate, measures and scans it, and test-copies one item into a new folder under the
 * destination Deleted Items folder. Findings collect in two IssueReport objects that
 * ClientOperations sends at the end, while stopPreCheck and reason carry pass or fail back to the
 * caller. Most steps catch their own exceptions, so one failure does not end the whole check, and
 * sessions are logged off in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GALLANIX.Common.Types;
using Redemption;
using System.Configuration;
using Microsoft.Win32;
using Common;
using Domain.Model;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using BravoTro.MigrationAssistant.Helpers;
using Outlook = Microsoft.Office.Interop.Outlook;


namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        /// <summary>
        /// Pre-migration check
        /// </summary>
        public bool PreMigrationCheck(string destProfileName, string sourceProfileName, string storeToMigrate, string userName, string password, ref string reason)
        {
            // Initialised to true and read only by the attach-test branch further down; the
            // method's return value comes from stopPreCheck, not from this flag.
            bool precheckPassed = true;
            // Set by any step that should make the caller stop, and the method returns its
            // negation. It does not follow issue levels: some HardStop entries leave it false and
            // some Warning entries set it, so the return value and the report's worst level can
            // differ.
            bool stopPreCheck = false;

            // Collects every finding of this run, from the profile list at NoIssue level up to
            // HardStop failures. It is always sent at the end, with a placeholder entry if nothing
            // was added.
            IssueReport issueReport = new IssueReport("Review Pre-check Issue(s)");
            // Holds only shared mailboxes that could not be found in the destination GAL; it is
            // sent as its own report, and only when it has entries.
            IssueReport sharedMailboxIssueReport = new IssueReport("Previous Shared Mailbox(es) Not In Destination");
            // The destination scan and the source scan both fill this one statistics object.
            ClientMigrationStatistics clientMigrationStatistics = new ClientMigrationStatistics();

            try
            {
                // Declared outside the inner try so the finally block can log off whichever
                // sessions were created, even after an exception.
                RDOSession rdoSessionDestination = null;
                RDOSession rdoSessionSource = null;

                // Becomes true only when this method itself logs the source session on. A session
                // borrowed from a running Outlook leaves it false, so the finally block does not
                // log that session off.
                bool signedin = false;
                bool sourceIsExchange = false;

                // An empty name or the literal N/A means there is no source. All source store work
                // is then skipped, sourceStore stays null and sourceIsExchange stays false, which
                // later gives the NoIssue entry saying there is no store to migrate and the source
                // is not Exchange.
                bool noSourceProfile = string.IsNullOrEmpty(sourceProfileName) || sourceProfileName == "N/A";

                StringBuilder debugBuilder = new StringBuilder();
                // The helper writes the existing profiles into debugBuilder and returns a success
                // flag. The text is reported either way; only the level changes, from NoIssue to
                // Warning. debugBuilder is reused later and grows with the store size lines.
                if (!AppendListOfExistingProfiles(debugBuilder, false, null, null))
                {
                    issueReport.AddIssue(debugBuilder.ToString(), InterventionLevelEnum.Warning);
                }
                else
                {
                    issueReport.AddIssue(debugBuilder.ToString(), InterventionLevelEnum.NoIssue);
                }

                try
                {
                    // The client's migration settings held in memory; the destination profile
                    // name, the size limit and every check switch used below come from here.
                    ClientMigrationData clientMigrationData = ClientOperations.ClientMigrationDataInMemory;

                    // Built only for this check and handed to ScanDestinationMailbox and
                    // ScanSourceMailbox: empty Scopes, null date and size cutoffs, and an empty
                    // SourceStoreId. Its DestinationProfile comes from the settings, not from the
                    // destProfileName argument, which this method uses only in messages.
                    Configuration configuration = new Configuration()
                    {
                        DestinationProfile = clientMigrationData.MigrationSettings.ConfigurationSettings.ProfileName,
                        MaxStoreSize = clientMigrationData.MigrationSettings.PreReqs.MaxMailBoxSize,
                        Scopes = new List<string>(),
                        HistoricAppointmentDateThreshold = null,
                        HistoricMailDateThreshold = null,
                        MigratedMailSizeCutoff_KB = null,
                        SourceStoreId = string.Empty
                    };
                    if (configuration == null)
                    {
                        ClientAppLogging.Log("Configuration could not be constructed as defined during pre-check.", TraceEventType.Error, 2000301);
                        reason = "Migration pre-check failed due to configuration failure.";
                        issueReport.AddIssue(reason, InterventionLevelEnum.HardStop);
                        stopPreCheck = true;
                        throw new Exception("Pre-check can not be completed due to an invalid configuration parameter.");
                    }

                    // Inverted from the CacheModeOff setting; in this method it only sets the log
                    // text about which cache mode the destination will be switched to.
                    bool beginCacheModeOn = !clientMigrationData.MigrationSettings.ConfigurationSettings.CacheModeOff;

                    // Create RDO session objects
                    rdoSessionDestination = RedemptionLoader.new_RDOSession();
                    // Registers the supplied user name and password on the destination session for
                    // hosts matching these two wildcard patterns; this has to happen before the
                    // destination Logon further down.
                    rdoSessionDestination.Credentials.Add("*.onmicrosoft.com", userName, password);
                    rdoSessionDestination.Credentials.Add("*.outlook.com", userName, password);

                    // Set only when a source store's name equals storeToMigrate and the store is
                    // neither Exchange nor IMAP. It is then kept unreleased until the end of the
                    // method.
                    RDOStore sourceStore = null;
                    bool haveIMAPStoreWithDifferentName = false;
                    if (noSourceProfile)
                    {
                        ClientAppLogging.Log("Source Profile is empty or N/A", TraceEventType.Warning);
                    }
                    else
                    {
                        rdoSessionSource = RedemptionLoader.new_RDOSession();
                        // When Outlook is running, the method tries to reuse Outlook's MAPI
                        // session instead of logging on again. If that session belongs to another
                        // profile, or attaching throws, a fresh unattached session replaces it and
                        // goes through the logon branch.
                        if (OutlookProcess.isOutlookOpen())
                        {
                            try
                            {
                                ClientAppLogging.Log($"Attempt to use existing session for pre-check");
                                Outlook.Application InteropApp = new Outlook.Application();
                                // Assigning Outlook's MAPIOBJECT makes this RDO session share
                                // Outlook's logged-on session, so ProfileName below reports the
                                // profile Outlook is using.
                                rdoSessionSource.MAPIOBJECT = InteropApp.Session.MAPIOBJECT;
                                if (rdoSessionSource.ProfileName != sourceProfileName)
                                {
                                    ClientAppLogging.Log($"Existing session for pre-check is with profile '{rdoSessionSource.ProfileName}' - which is not the source profile '{sourceProfileName}'");
                                    rdoSessionSource = RedemptionLoader.new_RDOSession();
                                }
                            }
                            catch (Exception caughtException)
                            {
                                ClientAppLogging.Log($"Attempt to use existing session for pre-check failed for profile '{sourceProfileName}'", caughtException, TraceEventType.Error, 7575757);
                                rdoSessionSource = RedemptionLoader.new_RDOSession();
                            }
                        }
                        // A set MAPIOBJECT means the Outlook session was kept and no logon is
                        // needed; otherwise the session is logged on by profile name.
                        if (rdoSessionSource.MAPIOBJECT != null)
                        {
                            ClientAppLogging.Log($"Using existing session for pre-check for profile '{rdoSessionSource.ProfileName}'");
                        }
                        else
                        {
                            try
                            {
                                ClientAppLogging.Log($"Signing in for pre-check to source profile '{sourceProfileName}'");
                                // Asks for the long MAPI timeout for this logon rather than the
                                // short one.
                                rdoSessionSource.MAPITimeoutShort = false;
                                rdoSessionSource.Logon(sourceProfileName);
                                signedin = true;
                            }
                            catch (Exception exc)
                            {
                                // exc.ToString() holds the type, message and stack, so the MAPI
                                // error name is matched anywhere in that text. A timeout gets one
                                // retry after five seconds. A failed retry adds a HardStop, sets
                                // stopPreCheck and reason, but does not throw, so the check goes
                                // on with the session not logged on.
                                if (exc.ToString().Contains("MAPI_E_TIMEOUT"))
                                {
                                    ClientAppLogging.Log($"Timeout exception while signing in to source profile '{sourceProfileName}' for pre-check.", TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log($"Signing in to source profile '{sourceProfileName}' for pre-check after initial timeout.", TraceEventType.Error, 2100342);
                                        rdoSessionSource.Logon(sourceProfileName);
                                        signedin = true;
                                        // Let the pre-check continue.
                                    }
                                    catch (Exception e)
                                    {
                                        string msg = $"Migration pre-check failed due to exception during second attempt to sign into source profile '{sourceProfileName}' Exception: {e.Message}";
                                        ClientAppLogging.Log(msg, e, TraceEventType.Error, 2100343);
                                        issueReport.AddIssue(msg, InterventionLevelEnum.HardStop);
                                        stopPreCheck = true;
                                        reason = msg;
                                    }
                                }
                                else if (exc.ToString().Contains("MAPI_E_CALL_FAILED"))
                                {
                                    // Handled exactly like the timeout case, with the same
                                    // five-second wait, single retry and log codes.
                                    ClientAppLogging.Log($"MAPI_E_CALL_FAILED exception while signing in to source profile '{sourceProfileName}' for pre-check.", TraceEventType.Error, 2100341);
                                    Thread.Sleep(5000);
                                    try
                                    {
                                        ClientAppLogging.Log($"Signing in to source profile '{sourceProfileName}' for pre-check after initial MAPI_E_CALL_FAILED.", TraceEventType.Error, 2100342);
                                        rdoSessionSource.Logon(sourceProfileName);
                                        signedin = true;
                                        // Let the pre-check continue.
                                    }
                                    catch (Exception e)
                                    {
                                        string msg = $"Migration pre-check failed due to exception during second attempt to sign into source profile '{sourceProfileName}' Exception: {e.Message}";
                                        ClientAppLogging.Log(msg, e, TraceEventType.Error, 2100343);
                                        issueReport.AddIssue(msg, InterventionLevelEnum.HardStop);
                                        stopPreCheck = true;
                                        reason = msg;
                                    }
                                }
                                else
                                {
                                    // Any other logon error ends the inner block. The wrapped
                                    // exception reaches the outer catch, which logs the original
                                    // exception as its inner detail and adds a second HardStop
                                    // entry with stopPreCheck set.
                                    ClientAppLogging.Log($"Error while signing in to source profile '{sourceProfileName}' during pre-check.", exc, TraceEventType.Error, 2000344);
                                    issueReport.AddIssue($"Migration pre-check failed due to exception while signing in to source profile '{sourceProfileName}'. Exception: {exc.Message}", InterventionLevelEnum.HardStop);
                                    throw new Exception($"Encountered an error signing in source profile during pre-check.", exc);
                                }
                            }
                        }

                        try
                        {
                            // The store check below is the only place sourceIsExchange is assigned.
                            // Its value comes from the source profile: first from the default
                            // store, and failing that from the accounts.
                            RDOStore defaultStore = rdoSessionSource.Stores.DefaultStore;
                            if (defaultStore != null)
                            {
                                sourceIsExchange = IsExchangeStore(defaultStore);
                                ClientAppLogging.Log($"Pre-check: Source default store {(sourceIsExchange ? "is" : "is not")} Exchange store", TraceEventType.Warning);
                                // The default store is released right after this test; the store
                                // to migrate is fetched again from the Stores collection further
                                // down.
                                SafeReleaseComObject(defaultStore);
                            }
                            else if (rdoSessionSource.Accounts != null)
                            {
                                sourceIsExchange = HasExchangeAccount(rdoSessionSource);
                                ClientAppLogging.Log($"Pre-check: Source {(sourceIsExchange ? "has" : "does not have")} exchange account", TraceEventType.Warning);
                            }
                            else if (string.IsNullOrEmpty(storeToMigrate) || storeToMigrate == "N/A")
                            {
                                ClientAppLogging.Log($"Pre-check: No default store on profile is consistent with no source store", TraceEventType.Warning);
                            }
                            else
                            {
                                ClientAppLogging.Log($"Pre-check: No default store on profile is not consistent with source store = '{storeToMigrate}'", TraceEventType.Warning);
                            }
                        }
                        catch (Exception exc)
                        {
                            // When no store was requested (empty or N/A), an error here is only
                            // logged. With a named store it is a HardStop that stops the check.
                            if (String.IsNullOrEmpty(storeToMigrate))
                            {
                                ClientAppLogging.Log("Pre-check exception attempting to check default store on profile when Source Store is empty", TraceEventType.Warning);
                            }
                            else if (storeToMigrate == "N/A")
                            {
                                ClientAppLogging.Log("Pre-check exception attempting to check default store on profile when Source Store is N/A", TraceEventType.Warning);
                            }
                            else
                            {
                                string message = $"Migration pre-check failed due to exception while checking for default store in source profile. '{sourceProfileName}' : {exc.Message}";
                                issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100381);
                                stopPreCheck = true;
                                reason = message;
                            }
                        }
                    }

                    // signin to the session
                    try
                    {
                        ClientAppLogging.Log($"Signing in to new profile during pre-check of profile '{configuration.DestinationProfile}'.", TraceEventType.Verbose);
                        rdoSessionDestination.MAPITimeoutShort = false;
                        rdoSessionDestination.Logon(configuration.DestinationProfile);
                    }
                    catch (Exception exc)
                    {
                        // Same retry pattern as the source logon: a timeout or MAPI_E_CALL_FAILED
                        // waits five seconds and tries once more. Unlike the source, every
                        // destination logon failure is added at NoIssue level and leaves
                        // stopPreCheck unchanged, so the destination steps below run on the
                        // session as it is.
                        if (exc.ToString().Contains("MAPI_E_TIMEOUT"))
                        {
                            ClientAppLogging.Log("Timeout exception while signing in to new Outlook profile during pre-check.", TraceEventType.Error, 2100345);
                            Thread.Sleep(5000);
                            try
                            {
                                ClientAppLogging.Log("Signing in to new profile after initial timeout during pre-check.", TraceEventType.Error, 2100346);
                                rdoSessionDestination.Logon(configuration.DestinationProfile);
                                // Let the pre-check continue.
                            }
                            catch (Exception e)
                            {
                                ClientAppLogging.Log("Error while signing into new Outlook profile during pre-check.", e, TraceEventType.Error, 2100347);
                                issueReport.AddIssue("Migration pre-check failed due to exception while signing into new profile. " + exc.Message, InterventionLevelEnum.NoIssue);
                            }
                        }
                        else if (exc.ToString().Contains("MAPI_E_CALL_FAILED"))
                        {
                            ClientAppLogging.Log("MAPI_E_CALL_FAILED exception while signing in to new Outlook profile during pre-check.", TraceEventType.Error, 2100345);
                            Thread.Sleep(5000);
                            try
                            {
                                ClientAppLogging.Log("Signing in to new profile after initial MAPI_E_CALL_FAILED during pre-check.", TraceEventType.Error, 2100346);
                                rdoSessionDestination.Logon(configuration.DestinationProfile);
                                // Let the pre-check continue.
                            }
                            catch (Exception e)
                            {
                                ClientAppLogging.Log("Error while signing into new Outlook profile during pre-check.", e, TraceEventType.Error, 2100347);
                                issueReport.AddIssue("Migration pre-check failed due to exception while signing into new profile. " + exc.Message, InterventionLevelEnum.NoIssue);
                            }
                        }
                        else
                        {
                            ClientAppLogging.Log("Error while signing in to new Outlook profile during pre-check.", exc, TraceEventType.Error, 2100348);
                            issueReport.AddIssue("Migration pre-check failed due to exception while signing in to new profile. " + exc.Message, InterventionLevelEnum.NoIssue);
                        }
                    }

                    // Check the default store
                    sourceStore = null;
                    haveIMAPStoreWithDifferentName = true;
                    if (!noSourceProfile)
                    {
                        // The name is read once and reused in every log and issue line of this
                        // section.
                        string sourceProfileSName = SafeGetSessionProfileName(rdoSessionSource);
                        ClientAppLogging.Log($"Pre-checking default store for {sourceProfileSName}.");
                        bool haveExchangeStore = false;
                        try
                        {
                            RDOStores stores = rdoSessionSource.Stores;
                            if (stores.Count > 0)
                            {
                                ClientAppLogging.Log("List stores on existing profile: " + sourceProfileSName + " (" + stores.Count + ")");
                                // Redemption collections are 1-based, so the index runs from 1 to
                                // Count inclusive.
                                for (int i = 1; i <= stores.Count; i++)
                                {
                                    try
                                    {
                                        RDOStore store = stores[i];
                                        TxStoreKind kind = TxStoreKind.skUnknown;
                                        // One call returns the display name and fills kind. kind
                                        // starts as skUnknown so it has a defined value if the
                                        // helper cannot tell the kind.
                                        string storeName = SafeGetStoreNameAndKind(store, ref kind);
                                        ClientAppLogging.Log($"Store[{i}] '{storeName}' is of type :{kind.ToString()}");
                                        // Exchange mailboxes, primary or delegate, and IMAP stores
                                        // are never chosen as the item-migration source, even when
                                        // the name matches. A match only adds a Warning and moves
                                        // on to the next store.
                                        if (kind == TxStoreKind.skPrimaryExchangeMailbox || kind == TxStoreKind.skDelegateExchangeMailbox)
                                        {
                                            haveExchangeStore = true;
                                            if (storeName == storeToMigrate)
                                            {
                                                string msg = $"Will not use Exchange store as source for item migration";
                                                ClientAppLogging.Log(msg);
                                                issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                                                // Can not migrate an Exchange mailbox store as an item store migration. Just skip it.
                                                continue;
                                            }
                                        }
                                        else if (IsIMAPStore(store, kind, storeName))
                                        {
                                            haveIMAPStoreWithDifferentName = true;
                                            if (storeName == storeToMigrate)
                                            {
                                                string msg = $"Will not use IMAP store as source for item migration";
                                                ClientAppLogging.Log(msg);
                                                issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                                                // Can not migrate an IMAP store as an item store migration. Just skip it.
                                                continue;
                                            }
                                        }
                                        else if (storeName == storeToMigrate)
                                        {
                                            // A name match on any other store kind makes it the
                                            // source store. continue skips the release below so
                                            // the COM object stays alive for the later steps. If
                                            // two such stores share the name, the later one
                                            // overwrites sourceStore.
                                            sourceStore = store;
                                            continue;
                                        }

                                        // None needed for this store
                                        SafeReleaseComObject(store);
                                    }
                                    catch (Exception exc)
                                    {
                                        ClientAppLogging.Log($"Exception finding the correct store to migrate during pre-check. Continuing to the next store {i}", exc, TraceEventType.Error, 2100351);
                                        issueReport.AddIssue("Migration pre-check encountered an error one of the stores in the selected profile. " + exc.ToString(), InterventionLevelEnum.NoIssue);
                                        // break ends the scan at the first store that throws, so
                                        // stores after it are neither classified nor chosen.
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // A profile with no stores leaves sourceStore null, which leads to
                                // the no-store handling further down.
                                ClientAppLogging.Log("Existing profile has no stores. " + sourceProfileSName);
                            }
                        }
                        catch (Exception exc)
                        {
                            ClientAppLogging.Log($"Error logging the existing profile stores on profile '{sourceProfileSName}' during pre-check", exc, TraceEventType.Error, 2100361);
                            issueReport.AddIssue($"Error logging the existing profile stores on profile '{sourceProfileSName}' during pre-check", InterventionLevelEnum.NoIssue);
                        }
                        if (sourceStore == null && !haveExchangeStore && !haveIMAPStoreWithDifferentName && !string.IsNullOrEmpty(storeToMigrate))
                        {
                            string msg = $"Precheck found no store to migrate and no Exchange or IMAP store with the selected name: '{storeToMigrate}'";
                            ClientAppLogging.Log(msg, TraceEventType.Error, 2100352);
                            issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                        }
                        try
                        {
                            // Accounts are only logged. Each account has its own try, so one
                            // unreadable account does not stop the listing of the others.
                            RDOAccounts accounts = rdoSessionSource.Accounts;
                            if (accounts != null)
                            {
                                ClientAppLogging.Log("List all accounts on existing profile: " + sourceProfileSName + " (" + accounts.Count + ")");
                                foreach (RDOAccount account in accounts)
                                {
                                    try
                                    {
                                        LogAccountInformation(account, TraceEventType.Verbose);
                                    }
                                    catch (Exception exc)
                                    {
                                        ClientAppLogging.Log($"Error logging the existing profile account item '{account.Name}' during pre-check", exc, TraceEventType.Error, 2100361);
                                        issueReport.AddIssue($"Error logging the existing profile account item '{account.Name}' during pre-check", InterventionLevelEnum.NoIssue);
                                    }
                                }
                            }
                            else
                            {
                                ClientAppLogging.Log("Existing profile has no accounts. " + sourceProfileSName);
                            }
                        }
                        catch (Exception exc)
                        {
                            ClientAppLogging.Log($"Error logging the existing profile accounts on profile '{sourceProfileSName}' during pre-check", exc, TraceEventType.Error, 2100361);
                            issueReport.AddIssue($"Error logging the existing profile accounts on profile '{sourceProfileSName}' during pre-check", InterventionLevelEnum.NoIssue);
                        }
                    }
                    // The as-cast yields null when the destination's default store is not an
                    // RDOExchangeMailboxStore, and every destination check below is skipped in
                    // that case.
                    RDOExchangeMailboxStore destExchStore = SafeGetDefaultStore(rdoSessionDestination.Stores) as RDOExchangeMailboxStore;

                    // Check the destination exchange store for validity to migrate to...
                    if (clientMigrationData.MigrationSettings.ConfigurationSettings.CheckDestinationDuringPreCheck && destExchStore != null)
                    {
                        try
                        {
                            // Reading Name is wrapped separately, so a failure there is only noted
                            // and the scan below still runs.
                            ClientAppLogging.Log($"Pre-check migration destination '{destExchStore.Name}'", TraceEventType.Information);
                        }
                        catch (Exception exc)
                        {
                            ClientAppLogging.Log("Error accessing MigrateToExchange.Name during pre-check.", exc, TraceEventType.Error, 2100386);
                            issueReport.AddIssue($"Error accessing MigrateToExchange.Name during pre-check", InterventionLevelEnum.NoIssue);
                        }
                        try
                        {
                            RDOStore rdoStore = (destExchStore as RDOStore);
                            // Scans the IPM root of the destination mailbox into the same
                            // statistics object that the source scan fills later.
                            ScanDestinationMailbox(configuration, rdoStore.IPMRootFolder, clientMigrationStatistics, false);
                        }
                        catch (Exception exc)
                        {
                            string message = "Exception scanning destination mailbox during pre-check";
                            ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100403);
                            issueReport.AddIssue(message, InterventionLevelEnum.Warning);
                            stopPreCheck = true;
                            reason = message;
                        }
                    }
                    if (destExchStore != null)
                    {
                        // A null result means the cache mode could not be read, which is a Warning
                        // that stops the check. Otherwise the current and intended modes are only
                        // logged; nothing is changed here.
                        bool? cachedMD = SafeGetIsCached(destExchStore);
                        if (!cachedMD.HasValue)
                        {
                            string unCachedMessage = $"Profile '{destProfileName}' CacheMode cannot be determined.";
                            ClientAppLogging.Log(unCachedMessage, TraceEventType.Warning);
                            issueReport.AddIssue(unCachedMessage, InterventionLevelEnum.Warning);
                            stopPreCheck = true;
                            reason = unCachedMessage;
                        }
                        else
                        {
                            ClientAppLogging.Log($"Profile '{destProfileName}' CacheMode is currently: {LoggingHelper.NullableValueString(cachedMD)}, but will be reconfigured to be: {(beginCacheModeOn ? "On" : "Off")}");
                        }
                    }

                    // Check the source
                    if (sourceStore == null)
                    {
                        // With no chosen store and an Exchange source, the default store is
                        // fetched only to prove it can be reached. The object is not used further,
                        // and a throw is a HardStop. A non-Exchange source without a store only
                        // gets a NoIssue note.
                        ClientAppLogging.Log("Pre-check found there is no store to migrate. It is probably an Exchange mailbox.", TraceEventType.Information);
                        if (sourceIsExchange)
                        {
                            try
                            {
                                RDOStores stores = rdoSessionSource.Stores;
                                RDOStore rdoStoreFrom = stores.DefaultStore;
                            }
                            catch (Exception exc)
                            {
                                string message = "Exception caught getting MigrateFromExchange store during pre-check";
                                ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100383);
                                issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                stopPreCheck = true;
                                reason = message;
                            }
                        }
                        else
                        {
                            issueReport.AddIssue($"Pre-check found there is no store to migrate and the source is not Exchange", InterventionLevelEnum.NoIssue);
                        }
                    }
                    else
                    {
                        try
                        {
                            // Only a failure reading Name reaches the outer catch, which is a
                            // Warning that stops the check. Errors in the size and folder listing
                            // below are swallowed by the inner empty catch.
                            ClientAppLogging.Log("Pre-check migration source \"" + sourceStore.Name + "\"", TraceEventType.Information);
                            try
                            {
                                // The size line is appended to debugBuilder after it is logged, so
                                // any later message in this block that embeds debugBuilder
                                // includes it.
                                double folderSize = CalculateFolderSize(sourceStore.IPMRootFolder);
                                var FolderList = TopLevelFolders(sourceStore.IPMRootFolder);
                                // The folder list in this message is the text of debugBuilder, that
                                // is, the profile list collected earlier, not the FolderList just
                                // computed.
                                string ipmSize = $"Migration store '{sourceStore.Name}' has {folderSize} bytes in IPMRootFolder with folders: {debugBuilder.ToString()}";
                                ClientAppLogging.Log(ipmSize, TraceEventType.Information);
                                debugBuilder.AppendLine(ipmSize);

                                // When the destination profile name contains _checkroot, for
                                // example 'Outlook_checkroot', the whole store is also measured
                                // from RootFolder, which includes folders outside the IPM subtree.
                                // Its message embeds debugBuilder, which by then already holds the
                                // IPM size line.
                                if (configuration.DestinationProfile.Contains("_checkroot"))
                                {
                                    double folderSizeX = CalculateFolderSize(sourceStore.RootFolder);
                                    var FolderListX = TopLevelFolders(sourceStore.RootFolder);
                                    string ipmSizeX = $"Migration store '{sourceStore.Name}' has {folderSizeX} bytes in RootFolder with folders: {debugBuilder.ToString()}";
                                    ClientAppLogging.Log(ipmSizeX, TraceEventType.Information);
                                    debugBuilder.AppendLine(ipmSizeX);
                                }
                            }
                            catch (Exception) { }
                        }
                        catch (Exception exc)
                        {
                            string msg = "Error accessing MigrateFrom.Name during pre-check.";
                            ClientAppLogging.Log(msg, exc, TraceEventType.Error, 2100385);
                            issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                            stopPreCheck = true;
                            reason = msg;
                        }
                        try
                        {
                            // Runs against the whole source session. A failure is a Warning that
                            // does not stop the check.
                            FindSpecialFolders(rdoSessionSource);
                        }
                        catch (Exception exc)
                        {
                            ClientAppLogging.Log("Error finding special folders during pre-check.", exc, TraceEventType.Error, 2100389);
                            issueReport.AddIssue($"Error finding special folders during pre-check", InterventionLevelEnum.Warning);
                        }
                        try
                        {
                            RDOStore rdoStore = (sourceStore as RDOStore);
                            // Fills clientMigrationStatistics from the source IPM subtree; the
                            // returned size is only logged. A failure is a Warning that stops the
                            // check.
                            var size = ScanSourceMailbox(configuration, rdoStore.IPMRootFolder, clientMigrationStatistics);
                            ClientAppLogging.Log($"Scan of source mailbox returned size {size}");
                        }
                        catch (Exception exc)
                        {
                            string message = "Exception scanning source mailbox during pre-check";
                            ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100402);
                            issueReport.AddIssue(message, InterventionLevelEnum.Warning);
                            stopPreCheck = true;
                            reason = message;
                        }

                        // A new GUID on each run gives the test folder a name that cannot clash
                        // with a folder left by an earlier run.
                        string testFolderStoreName = "Test_" + Guid.NewGuid().ToString();
                        try
                        {
                            try
                            {
                                // The test folder is created under the destination's Deleted Items
                                // folder. A missing folder is reported at NoIssue level, yet it
                                // still stops the check.
                                RDOFolder rdoFolderDeleteItems = GetDeletedItemsFolder(rdoSessionDestination);
                                if (rdoFolderDeleteItems == null)
                                {
                                    string message = $"Pre-check: DeletedItemsFolder not found in destination.";
                                    ClientAppLogging.Log(message, TraceEventType.Warning);
                                    issueReport.AddIssue(message, InterventionLevelEnum.NoIssue);
                                    stopPreCheck = true;
                                    reason = message;
                                }
                                else
                                {
                                    RDOFolders rdoFolderDeleteItemsFolders = null;
                                    try
                                    {
                                        // If Folders throws, the variable stays null, so the null
                                        // test below also fires and a second HardStop is added.
                                        // reason then holds the second message.
                                        rdoFolderDeleteItemsFolders = rdoFolderDeleteItems.Folders;
                                    }
                                    catch (Exception exc)
                                    {
                                        string message = $"Pre-check: DeletedItemsFolder.Folders threw an exception.";
                                        ClientAppLogging.Log(message, exc, TraceEventType.Error, 1321231);
                                        issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                        stopPreCheck = true;
                                        reason = message;
                                    }
                                    if (rdoFolderDeleteItemsFolders == null)
                                    {
                                        string message = $"Pre-check: DeletedItemsFolder.Folders is null in destination.";
                                        ClientAppLogging.Log(message, TraceEventType.Warning);
                                        issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                        stopPreCheck = true;
                                        reason = message;
                                    }
                                    else
                                    {
                                        RDOFolder testFolder = null;
                                        try
                                        {
                                            // Same pattern as for Folders: if Add throws,
                                            // testFolder stays null, so both the exception message
                                            // and the not-created message are reported and reason
                                            // keeps the latter.
                                            testFolder = rdoFolderDeleteItemsFolders.Add(testFolderStoreName);
                                        }
                                        catch (Exception exc)
                                        {
                                            string message = $"Exception: Pre-check temp folder: {testFolderStoreName} could not be created on profile {destProfileName}";
                                            ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100411);
                                            issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                            stopPreCheck = true;
                                            reason = message;
                                        }
                                        if (testFolder == null)
                                        {
                                            string message = $"Pre-check: New test folder: {testFolderStoreName} was not created on profile {destProfileName}.";
                                            ClientAppLogging.Log(message, TraceEventType.Error, 2100410);
                                            issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                            stopPreCheck = true;
                                            reason = message;
                                        }
                                        else
                                        {
                                            // The description marks the folder as disposable. This
                                            // method does not delete it, so each run leaves one
                                            // test folder in the destination Deleted Items.
                                            testFolder.Description = "Outlook Assistant test folder which was created for pre-testing migration. This folder may be deleted.";

                                            try
                                            {
                                                ClientAppLogging.Log($"Pre-check: New test folder: {testFolderStoreName} was created.");
                                                // Walks the top-level folders of the source IPM
                                                // subtree and copies exactly one item: the first
                                                // item of the first non-empty folder whose default
                                                // message class is IPM.Note or IPM.IMAP, compared in
                                                // lower case. If no folder qualifies, nothing is
                                                // copied and no issue is raised.
                                                RDOFolders folders = sourceStore.IPMRootFolder.Folders;
                                                foreach (RDOFolder folder in folders)
                                                {
                                                    RDOItems items = folder.Items;
                                                    string dmClass = folder.DefaultMessageClass.ToLowerInvariant();
                                                    if ((dmClass == "ipm.imap" ||
                                                        dmClass == "ipm.note") &&
                                                        items.Count > 0)
                                                    {
                                                        // A null first item lets the loop go on to the next
                                                        // folder.
                                                        RDOMail msg = items.GetFirst();
                                                        if (msg != null)
                                                        {
                                                            List<string> ids = new List<string>();
                                                            ids.Add(msg.EntryID);
                                                            // CopyMultiple takes an array of entry IDs, here
                                                            // holding one ID, and copies into the test folder.
                                                            // The folder is released before break because break
                                                            // skips the release at the end of the loop body.
                                                            items.CopyMultiple(ids.ToArray(), testFolder);
                                                            SafeReleaseComObject(folder);
                                                            break;
                                                        }
                                                    }
                                                    SafeReleaseComObject(folder);
                                                }
                                            }
                                            catch (Exception exc)
                                            {
                                                // Any failure in walking or copying is a Warning
                                                // that stops the check; testFolder is still released
                                                // just after.
                                                string msg = "Exception copying an item from the source to the destination during pre-check";
                                                ClientAppLogging.Log(msg, exc, TraceEventType.Error, 2100409);
                                                issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                                                stopPreCheck = true;
                                                reason = msg;
                                            }

                                            // Done with the destinationFolder
                                            SafeReleaseComObject(testFolder);
                                        }
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Catches errors from finding Deleted Items and from any step
                                // above that is not already caught, as a HardStop.
                                string message = $"Exception: Failed to create and add items to a temp folder {testFolderStoreName}.";
                                ClientAppLogging.Log(message, exc, TraceEventType.Error, 2100411);
                                issueReport.AddIssue(message, InterventionLevelEnum.HardStop);
                                stopPreCheck = true;
                                reason = message;
                            }
                        }
                        catch (Exception exc)
                        {
                            string msg = $"Exception prepping for copy test in pre-check";
                            ClientAppLogging.Log(msg, exc, TraceEventType.Error, 2100412);
                            issueReport.AddIssue(msg, InterventionLevelEnum.HardStop);
                            stopPreCheck = true;
                            reason = msg;
                        }

                        ClientAppLogging.Log($"Completed precheck of the main data file.", TraceEventType.Verbose);
                    }

                    // Check the allstores to make sure we are attaching the correct ones...
                    if (rdoSessionSource != null && rdoSessionSource.Stores.Count > 1)
                    {
                        bool restoreCachedModeAfterAttach = false;
                        if (precheckPassed)
                        {
                            ClientAppLogging.Log($"Pre-check: Do not test attaching additional data files.");
                        }
                        else
                        {
                            // Shared by all stores in this loop, so at most one delegate mailbox
                            // or PST is actually attached to the destination. Later delegate
                            // stores are still looked up in the GAL but are not attached.
                            bool onlyOneDelegateForTest = false;
                            for (int j = 1; j <= rdoSessionSource.Stores.Count; j++)
                            {
                                // Starts as the index text, so the catch message still names the
                                // store if reading its name throws.
                                string storeName = j.ToString();
                                try
                                {
                                    RDOStore store = rdoSessionSource.Stores[j];
                                    TxStoreKind kind = TxStoreKind.skUnknown;
                                    storeName = SafeGetStoreNameAndKind(store, ref kind);
                                    // Stores whose name equals the ExceptionInStore or
                                    // ExchangePrimaryStore values are skipped. So is the chosen
                                    // source store, compared without regard to case.
                                    if (storeName != ExceptionInStore && storeName != ExchangePrimaryStore)
                                    {
                                        if (sourceStore == null || storeName.ToUpperInvariant() != SafeGetStoreName(sourceStore).ToUpperInvariant())
                                        {
                                            if (IsIMAPStore(store, kind, storeName) ||
                                                IsMAPIStore(store) ||
                                                IsExchangeStore(store))
                                            {
                                                // Do nothing to attach these types of stores as data stores.
                                            }
                                            else if (IsDelegateStore(store))
                                            {
                                                // Delegate stores are tested only when
                                                // CheckSharedFoldersDuringPrecheck is on; otherwise
                                                // they are just logged as skipped.
                                                if (clientMigrationData.MigrationSettings.ConfigurationSettings.CheckSharedFoldersDuringPrecheck)
                                                {
                                                    try
                                                    {
                                                        // A destination in cached mode, or with an unknown
                                                        // mode, is switched to uncached before attaching.
                                                        // The switch takes effect only after a Logoff and a
                                                        // new Logon, with a one-second pause between them.
                                                        bool? cached = SafeGetIsCached(destExchStore);
                                                        if (destExchStore != null)
                                                        {
                                                            if (!cached.HasValue || cached.Value)
                                                            {
                                                                // Only a mode known to be cached is restored after
                                                                // the loop; an unknown mode is turned off and left
                                                                // off. Example: cached == true sets the flag, while
                                                                // cached == null leaves it false.
                                                                restoreCachedModeAfterAttach = cached.HasValue && cached.Value;
                                                                ClientAppLogging.Log("About to turn caching mode off for destination store during pre-check.", TraceEventType.Verbose);
                                                                // When didSet is false, the session is left logged
                                                                // on as it was and the attach attempt still goes
                                                                // ahead.
                                                                bool didSet = SafeSetIsCached(destExchStore, false);
                                                                if (didSet)
                                                                {
                                                                    // Log off and switch to un-cached mode can only be done between sessions...
                                                                    rdoSessionDestination.Logoff();
                                                                    Thread.Sleep(1000);
                                                                    ClientAppLogging.Log("Destination store switched to uncached mode during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                                    rdoSessionDestination.Logon(configuration.DestinationProfile);
                                                                    ClientAppLogging.Log("Destination store logged on in uncached mode during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        // A failure while switching is a Warning. A fresh
                                                        // Logon is tried so the destination session can
                                                        // still serve the GAL lookup below, and a failed
                                                        // re-logon is only logged.
                                                        ClientAppLogging.Log("Exception while turning off caching mode during pre-check", exc, TraceEventType.Error, 2100371);
                                                        issueReport.AddIssue("Exception while turning off caching mode during pre-check", InterventionLevelEnum.Warning);
                                                        try
                                                        {
                                                            rdoSessionDestination.Logon(configuration.DestinationProfile);
                                                            ClientAppLogging.Log("Re-logon during Exchange to Exchange migration pre-check.", TraceEventType.Verbose);
                                                        }
                                                        catch (Exception exc3)
                                                        {
                                                            ClientAppLogging.Log("Exception while re-logging on during pre-check", exc3, TraceEventType.Error, 2100372);
                                                        }
                                                    }

                                                    string name = storeName; // delegate name shown in store list
                                                    ClientAppLogging.Log($"Pre-check - attempt to attach Shared Mailbox (Delegate) Exchange store: \"{name}\"", TraceEventType.Information);
                                                    try
                                                    {
                                                        bool foundInGAL = false;
                                                        // Looks the store's display name up in the
                                                        // destination GAL and walks the results with
                                                        // GetFirst and GetNext. Only an entry whose Name
                                                        // equals the store name exactly counts as found.
                                                        RDOAddressEntries entriesSMB = SafeResolveNameExInGAL(rdoSessionDestination.AddressBook.GAL, name);
                                                        if (entriesSMB != null)
                                                        {
                                                            int countSMB = entriesSMB.Count;
                                                            RDOAddressEntry addressEntrySMB = entriesSMB.GetFirst();
                                                            while (addressEntrySMB != null)
                                                            {
                                                                if (addressEntrySMB.Name == name)
                                                                {
                                                                    foundInGAL = true;
                                                                    // Example: for the first matching delegate the flag
                                                                    // is false, so the mailbox is attached by SMTP
                                                                    // address and the flag is set. For a second matching
                                                                    // delegate, foundInGAL is set and the loop breaks
                                                                    // without attaching.
                                                                    if (onlyOneDelegateForTest)
                                                                    {
                                                                        break;
                                                                    }
                                                                    onlyOneDelegateForTest = true;
                                                                    string address = addressEntrySMB.SMTPAddress;
                                                                    RDOStore newStoreSMB = rdoSessionDestination.Stores.AddDelegateExchangeMailBoxStore(address);
                                                                    if (newStoreSMB != null)
                                                                    {
                                                                        ClientAppLogging.Log($"Pre-check: successfully attached shared mailbox with address '{address}'", TraceEventType.Information);
                                                                        // When the destination has more than one store, the
                                                                        // store at the last index is removed again, so the
                                                                        // test puts the destination back to its earlier
                                                                        // store list.
                                                                        int storeNumberSMB = rdoSessionDestination.Stores.Count;
                                                                        if (storeNumberSMB > 1)
                                                                        {
                                                                            rdoSessionDestination.Stores[storeNumberSMB].Remove();
                                                                            ClientAppLogging.Log($"Pre-check: successfully removed shared mailbox with address '{address}'", TraceEventType.Information);
                                                                        }
                                                                        SafeReleaseComObject(newStoreSMB);
                                                                    }
                                                                    else
                                                                    {
                                                                        ClientAppLogging.Log($"Pre-check: failed to attach shared mailbox with address '{address}'", TraceEventType.Information);
                                                                        issueReport.AddIssue(String.Format($"Pre-check: failed to attach shared mailbox with address '{address}'"), InterventionLevelEnum.Warning);
                                                                    }
                                                                    break;
                                                                }
                                                                addressEntrySMB = entriesSMB.GetNext();
                                                            }
                                                        }
                                                        // Missing shared mailboxes go to
                                                        // sharedMailboxIssueReport rather than issueReport,
                                                        // so they reach the user as the separate report sent
                                                        // at the end.
                                                        if (!foundInGAL)
                                                        {
                                                            ClientAppLogging.Log($"Could not find shared mailbox '{name}' in GAL during pre-check", TraceEventType.Warning);
                                                            sharedMailboxIssueReport.AddIssue(String.Format($"Pre-check: shared mailbox named '{name}' is not present in new O365 account"), InterventionLevelEnum.Warning);
                                                        }
                                                    }
                                                    catch (Exception exc)
                                                    {
                                                        ClientAppLogging.Log($"Exception when attempting to attach shared mailbox '{name}' during pre-check", exc, TraceEventType.Error, 2100395);
                                                        // This failure is recorded as HardStop but does not
                                                        // set stopPreCheck or reason.
                                                        issueReport.AddIssue($"Exception when attempting to attach shared mailbox '{name}' during pre-check", InterventionLevelEnum.HardStop);
                                                    }
                                                }
                                                else
                                                {
                                                    ClientAppLogging.Log($"Skipping check for shared mailbox '{storeName}' in GAL during pre-check", TraceEventType.Warning);
                                                }
                                            }
                                            else if (IsStorePst(store))
                                            {
                                                // A PST store whose path ends in .ost, in any case,
                                                // is only logged. A PST tied to a POP account in the
                                                // source is skipped. Any other PST is attached once,
                                                // by path and name, and removed again the same way
                                                // as a delegate mailbox.
                                                RDOPstStore pstStore = (RDOPstStore)store;
                                                string path = pstStore.PstPath;
                                                if (path.ToLower().EndsWith(".ost"))
                                                {
                                                    LogStoreIssue(store, $"Store incongruity. It is a PST, but the path is {path}", TraceEventType.Verbose);
                                                    // Can not be attached as shared mailbox. Just skip it.
                                                }
                                                else
                                                {
                                                    if (IsStoreAssociatedWithPOPAccount(rdoSessionSource, store.EntryID))
                                                    {
                                                        ClientAppLogging.Log($"PST store: \"{SafeGetStoreName(store)}\" will not be attached because it is associated with a POP connection.", TraceEventType.Information);
                                                    }
                                                    else if (!onlyOneDelegateForTest)
                                                    {
                                                        LogStoreIssue(store, "Attaching PST during precheck: ", TraceEventType.Verbose);
                                                        onlyOneDelegateForTest = true;
                                                        RDOPstStore newStorePst = (RDOPstStore)rdoSessionDestination.Stores.AddPSTStore(path, 1, pstStore.Name);
                                                        if (newStorePst != null)
                                                        {
                                                            ClientAppLogging.Log($"Pre-check: successfully attached store with path '{path}'", TraceEventType.Information);
                                                            int storeNumber = rdoSessionDestination.Stores.Count;
                                                            if (storeNumber > 1)
                                                            {
                                                                rdoSessionDestination.Stores[storeNumber].Remove();
                                                                ClientAppLogging.Log($"Pre-check: successfully removed attached store with path '{path}'", TraceEventType.Information);
                                                            }
                                                            SafeReleaseComObject(newStorePst);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // Every store visited here is released, whether or not it was
                                    // attached.
                                    SafeReleaseComObject(store);
                                }
                                catch (Exception exc)
                                {
                                    // A failure on one store is a Warning, and the loop moves on
                                    // to the next index.
                                    string msg = $"Exception when attempting to attach store \"{storeName}\" during pre-check. Refer issue to Engineering.";
                                    ClientAppLogging.Log(msg, exc, TraceEventType.Error, 2100396);
                                    issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                                }
                            }
                        }

                        // Restores cached mode once, after all stores have been visited, and only
                        // when it was known to be on before the switch.
                        if (restoreCachedModeAfterAttach)
                        {
                            ClientAppLogging.Log("About to turn caching mode back on for destination store during pre-check.", TraceEventType.Verbose);
                            bool didSet = SafeSetIsCached(destExchStore, true);
                            if (didSet)
                            {
                                ClientAppLogging.Log("Destination store switched back to cached mode during pre-check.", TraceEventType.Verbose);
                            }
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log($"Pre-check: no additional stores to be attached", TraceEventType.Verbose);
                    }

                    // sourceStore has been kept alive since the store scan; it and the destination
                    // Exchange store are released here, once every check that uses them has run.
                    if (sourceStore != null)
                    {
                        // Release the source store
                        SafeReleaseComObject(sourceStore);
                        sourceStore = null;
                    }
                    if (destExchStore != null)
                    {
                        SafeReleaseComObject(destExchStore);
                    }
                }
                catch (Exception exc)
                {
                    // When an inner exception exists, as for the wrapped source logon error, it is
                    // logged as the detail and the outer message goes into the text. Any exception
                    // reaching here is a HardStop that sets stopPreCheck and puts the full
                    // exception text into reason.
                    if (exc.InnerException != null)
                    {
                        ClientAppLogging.Log("Exception while attempting to pre-check to new profile. " + exc.Message, exc.InnerException, TraceEventType.Error, 2100398);
                    }
                    else
                    {
                        ClientAppLogging.Log("Exception while attempting to pre-check new profile.", exc, TraceEventType.Error, 2100399);
                    }
                    string msg = $"Exception while attempting to pre-check new profile. Exception: {exc.ToString()}";
                    issueReport.AddIssue(msg, InterventionLevelEnum.HardStop);
                    stopPreCheck = true;
                    reason = msg;
                }
                finally
                {
                    // The source session is logged off only if this method signed it in; a session
                    // attached to a running Outlook is left alone. Once created, the destination
                    // session is always logged off and released.
                    if (rdoSessionSource != null && signedin)
                    {
                        rdoSessionSource = SafeLogOffAndReleaseSession(rdoSessionSource, "PreMigrationChecking (Source)");
                    }
                    if (rdoSessionDestination != null)
                    {
                        rdoSessionDestination = SafeLogOffAndReleaseSession(rdoSessionDestination, "PreMigrationChecking (Destination)");
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches anything thrown outside the inner try, including the profile listing at
                // the start. It is recorded as a Warning but still stops the check.
                string msg = $"Exception during pre-check {exc.ToString()}";
                issueReport.AddIssue(msg, InterventionLevelEnum.Warning);
                stopPreCheck = true;
                reason = msg;
            }

            // Makes sure the main report is never empty when it is sent.
            if (!issueReport.HasIssues())
            {
                issueReport.AddIssue("No issues in precheck", InterventionLevelEnum.NoIssue);
            }
            // Sent before the main report, and only when at least one shared mailbox was missing
            // from the destination GAL.
            if (sharedMailboxIssueReport.HasIssues())
            {
                ClientOperations.SendIssueReport(sharedMailboxIssueReport);
            }
            ClientOperations.SendIssueReport(issueReport);
            // true means the caller may go on. On false, reason holds the message of the last step
            // that set stopPreCheck.
            return !stopPreCheck;
        }
    }
}
