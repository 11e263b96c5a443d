/*
 * Runs the signature and data stages of a migration after Outlook has been reopened: it logs on to
 * the source profile, opens the destination Office 365 session, copies the captured default
 * signature choices to the destination account, then finds the selected source store and migrates
 * its folders into the destination mailbox store. Each scope's entry in the detailed results is
 * first set to Failed and is raised to Completed or Ignored only when that stage's work succeeds
 * or is not needed. GetSourceProfileSession logs on with one delayed retry for two specific MAPI
 * errors and tells the caller whether the source default store is Exchange.
 * GetSourceStoreForMigration picks the store by exact name and reports which kinds of stores it
 * saw, and the caller uses those flags to choose the issue report it sends. The destination
 * session is logged off at the end only when the session lookup's out flag asks for it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using CV.GLL.Common;
using Domain.Model;
using MigrationEngine.Properties;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.Common.Types;

namespace MigrationEngine
{
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        private void MigratePostOutlookReopened(ConfigurationSettings configurationSettings, global::Domain.Model.Configuration configuration, bool tryToUseExistingOutlookSessionForSourceSession, bool tryToUseExistingOutlookSessionForDestinationSession, string sourceProfileName, string storeToMigrate, string userName, string password, DetailedResults detailedMigrationResults, bool doNotAttachAdditionalStores, ClientMigrationStatistics statistics, IssueReport issueReport, StringBuilder sb, EmailData emailData) {
            bool sourceIsExchange = false;
            // The session comes back null when logon fails, and every later use of it is guarded
            // by a null check. sourceIsExchange stays false unless the session opened and its
            // default store could be read.
            RDOSession existingProfileSession = GetSourceProfileSession(sourceProfileName, statistics, ref sourceIsExchange, sb);

            bool closeDestinationSessionOnCompletion;
            var destinationProfileSession = GetOffice365ProfileSession(configuration, tryToUseExistingOutlookSessionForDestinationSession, userName, password, out closeDestinationSessionOnCompletion);

            var destinationExchangeStore = GetExchangeMailboxStoreFromSession(destinationProfileSession);

            // Signature flags and status start as failed, so any early exit below leaves Failed
            // recorded. Only the final branch can raise the status to Completed.
            if (configuration.Scopes.Contains("Signature Settings"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);
                statistics.DefaultSignatureWasSet        = false;
                statistics.ReplySignatureWasSet          = false;
                statistics.DefaultSignaturesCaptured     = false;
                
                // DateTime.MinValue is the default for an unset DateTime, so it is read as "email
                // data was never captured".
                if (emailData.EmailDataCapturedAt == DateTime.MinValue) {
                    ClientAppLogging.Log($"Can't copy signature settings from empty email data", System.Diagnostics.TraceEventType.Warning);
                }
                else if (!string.IsNullOrEmpty(emailData.SignatureErrorReason)) {
                    ClientAppLogging.Log($"Can't copy signature settings from errored email data: { emailData.SignatureErrorReason }", System.Diagnostics.TraceEventType.Warning);
                }
                else if (emailData.DefaultSignaturesCaptured != true) {
                    ClientAppLogging.Log($"Signature settings weren't captured in email data: { emailData.SignatureErrorReason }", System.Diagnostics.TraceEventType.Warning);
                }
                else {
                    statistics.DefaultSignaturesCaptured = true;
                    // Each flag is set separately. For example, a New signature "Work" with an
                    // empty Reply signature gives DefaultSignatureWasSet true and
                    // ReplySignatureWasSet false, and the copy still goes ahead because one of
                    // them is set.
                    statistics.DefaultSignatureWasSet    = ! string.IsNullOrEmpty(emailData.DefaultSignatureNew);
                    statistics.ReplySignatureWasSet      = ! string.IsNullOrEmpty(emailData.DefaultSignatureReply);
                    // Having no default signature at all leaves nothing to copy, so the scope is
                    // marked Completed instead of Failed.
                    if (string.IsNullOrEmpty(emailData.DefaultSignatureNew) && string.IsNullOrEmpty(emailData.DefaultSignatureReply)) {
                        ClientAppLogging.Log($"Neither default signatures is set", System.Diagnostics.TraceEventType.Warning);
                        UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                    }
                    else {
                        // The account is looked up in three ways, cheapest first: from the
                        // destination store, then by scanning the session's accounts, then through
                        // the store account of the default Inbox's store. Each fallback runs only
                        // when the previous one returned null.
                        RDOAccount destAccount = GetDestinationAccount(userName, destinationExchangeStore);

                        if (null == destAccount) {
                            ClientAppLogging.Log("Attempt to get DestinationAccount by scanning accounts", TraceEventType.Verbose);
                            destAccount = GetDestinationAccount(userName, destinationProfileSession);
                            if (null == destAccount) {
                                // Attempt to get via default root folder via the store
                                try {
                                    destAccount = destinationProfileSession.GetDefaultFolder(rdoDefaultFolders.olFolderInbox).Store.StoreAccount;
                                    if (null != destAccount) {
                                        ClientAppLogging.Log("Got DestinationAccount via default folder store", TraceEventType.Verbose);
                                    }
                                }
                                catch (Exception err) {
                                    ClientAppLogging.Log("Exception attempting to get DestinationAccount via default folder store", err, TraceEventType.Error);
                                }
                            } else {
                                ClientAppLogging.Log("Got DestinationAccount via session accounts", TraceEventType.Verbose);
                            }
                        } else {
                            ClientAppLogging.Log("Got DestinationAccount via default store account", TraceEventType.Verbose);
                        }

                        if (null == destAccount) {
                            UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Failed);
                            ClientAppLogging.Log($"Can't copy signature settings with null DestAccount", System.Diagnostics.TraceEventType.Warning);
                        }
                        else {
                            UpdateProgress(Resources.UpdateProgress_Copying_Default_Signature_Selections, 0, 7, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            // A false return leaves the Failed status from the start of this block
                            // in place.
                            if(CopySignatureSettingsFromEmailData(destinationExchangeStore, emailData.DefaultSignatureNew, emailData.DefaultSignatureReply, statistics, detailedMigrationResults, destAccount)) {
                                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", WebServiceConstants.Actions.ActionStatus.Completed);
                            }
                        }
                    }
                }
            }

            // The whole data stage, including source store lookup and archive PST creation, is
            // skipped when the configuration has no data scope.
            if (IsAnyDataInScope(configuration)) {
                // Reading Name on the COM store can throw; a failure here is only logged, unlike
                // the source store name below, whose failure aborts the migration.
                try {
                    ClientAppLogging.Log($"Migrating data to store named: \"{ destinationExchangeStore.Name}\"", System.Diagnostics.TraceEventType.Information);
                }
                catch (Exception e) {
                    ClientAppLogging.Log("Error accessing DestinationExchangeStore.Name.", e, System.Diagnostics.TraceEventType.Error, 2000386);
                }

                RDOStore migrateFromStore = null;
                var hasExchangeStore       = false;
                var hasIMAP4Store          = false;
                
                if(null != existingProfileSession) {
                    // An empty name and the "N/A" value both mean no store was chosen, so the
                    // lookup is skipped and migrateFromStore stays null.
                    if (string.IsNullOrEmpty(storeToMigrate) || "N/A" == storeToMigrate) {
                        ClientAppLogging.Log($"No store to migrate '{storeToMigrate}' on profile '{sourceProfileName}' for non-data.", TraceEventType.Verbose);
                    } else {
                        ClientAppLogging.Log($"Look for store to migrate '{storeToMigrate}' on profile '{sourceProfileName}'.", TraceEventType.Verbose);
                        UpdateProgress(Resources.UpdateProgress_Checking_for_source_data_store, 0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                        // Both exclusion flags are true, so a primary Exchange or IMAP store is
                        // never returned here even when its name matches; only the has-store flags
                        // are reported for it.
                        migrateFromStore = GetSourceStoreForMigration(storeToMigrate, existingProfileSession, true, true, ref hasExchangeStore, ref hasIMAP4Store);
                    }
                }

                // Each branch below gives a different cause for having no source store. None of
                // them throws, so the migration goes on without content.
                if (null == migrateFromStore) {
                    if (!IsAnyDataInScope(configuration)) {
                        ClientAppLogging.Log("No store needed to migrate - since no items in scope.");
                    }
                    else if (string.IsNullOrEmpty(storeToMigrate)) {
                        var report1 = new IssueReport("No store selected to migrate");
                        var msg     = $"No store was selected to migrate. Migration proceeding with no content.";
                        ClientAppLogging.Log(msg, TraceEventType.Error, 2000352);
                        report1.AddIssue(msg);
                        ClientOperations.SendIssueReport(report1);
                        UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }
                    else if ("N/A" == storeToMigrate) {
                        var report1 = new IssueReport("No store available to migrate");
                        var msg     = $"No store was available to migrate. Migration proceeding with no content.";
                        ClientAppLogging.Log(msg, TraceEventType.Error, 2000352);
                        report1.AddIssue(msg);
                        ClientOperations.SendIssueReport(report1);
                        UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }
                    else if (sourceIsExchange) {
                        ClientAppLogging.Log($"The selected store '{storeToMigrate}' is on an Exchange profile '{sourceProfileName}'. Migration will go forward with no content.", TraceEventType.Error, 2000352);
                        UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                    }
                    else {
                        var msg     = "";
                        var report1 = new IssueReport("Selected store is missing for data migration.");
                        // Checks run in order: Exchange first, then IMAP, then neither. A profile
                        // that has both kinds of store gets only the Exchange wording.
                        if (hasExchangeStore) {
                            msg = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one Exchange stores. Migration will go forward with no content.";
                            ClientAppLogging.Log(msg, TraceEventType.Error, 2000352);
                            report1.AddIssue(msg);
                            UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                        }
                        else if (hasIMAP4Store) {
                            msg = $"The selected store '{storeToMigrate}' is no longer present on the selected source profile '{sourceProfileName}' which has at least one IMAP stores. Migration will go forward with no content.";
                            ClientAppLogging.Log(msg, TraceEventType.Error, 2000352);
                            report1.AddIssue(msg);
                            UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                        }
                        else {
                            msg = $"The selected store '{storeToMigrate}' is no longer present on the source profile '{sourceProfileName}' which has no Exchange or IMAP stores. Migration will go forward with no content.";
                            ClientAppLogging.Log(msg, TraceEventType.Error, 2000352);
                            report1.AddIssue(msg);
                            UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                        }

                        report1.AddIssue(msg);

                        ClientOperations.SendIssueReport(report1);
                    }

                    if(null != existingProfileSession) {
                        SafeGetDefaultStore(existingProfileSession.Stores);
                    }

                    if (sourceIsExchange) {
                        ClientAppLogging.Log("No data to migrate because it is an Exchange mailbox.", TraceEventType.Information);
                    }
                }
                else {
                    // From here on the source store exists. Failing to read its name is treated as
                    // a failure to open the source and stops the method with an exception.
                    try {
                        ClientAppLogging.Log($"Migrate from \"{migrateFromStore.Name}\"", System.Diagnostics.TraceEventType.Information);
                    }
                    catch (System.Exception e) {
                        ClientAppLogging.Log("Error accessing MigrateFrom.Name.", e, System.Diagnostics.TraceEventType.Error, 2000385);
                        throw new Exception("Error opening the source store.", e);
                    }

                    // Create new PST for unmigrated items
                    RDOStore archivePST = null;

                    // An archive PST is created only when at least one date threshold or the size
                    // cutoff is set. Otherwise archivePST stays null when passed to MigrateStore.
                    if (configuration.HistoricAppointmentDateThreshold != null ||
                        configuration.HistoricMailDateThreshold != null ||
                        configuration.MigratedMailSizeCutoff_KB != null) {
                        UpdateProgress(Resources.UpdateProgress_Creating_new_PST_for_messages_not_moved_to_Office_365_cloud_mailbox, 0.4, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                        // The archive is placed next to the source store's file. When that path is
                        // empty, the destination's default Inbox OST path is used to find a folder
                        // instead.
                        string originalStorePath = GetStoreFilePath(migrateFromStore);
                        if (string.IsNullOrEmpty(originalStorePath)) {
                            originalStorePath = GetOSTPathForDefaultInbox(destinationProfileSession);
                        }

                        var directoryPath = GetDirectoryPath(originalStorePath);

                        var archivePSTFilePath = String.Empty;

                        if (!String.IsNullOrEmpty(directoryPath)) {
                            // For example, storeToMigrate "Personal" on profile "Home" gives the
                            // display name "_Archived Personal" and the file "_Archived Personal -
                            // Home.pst", with any characters not allowed in file names replaced,
                            // inside the source file's directory.
                            var archivePSTDisplayName = $"_Archived {storeToMigrate}";
                            var archivePSTName        = $"_Archived {storeToMigrate} - {sourceProfileName}.pst";
                            archivePSTName = Util.ReplaceInvalidFilenameChars(archivePSTName);
                            archivePSTFilePath = Path.Combine(directoryPath, archivePSTName);
                            // The PST is created in the destination session, not the source one.
                            archivePST = (RDOStore)CreateNewPST(destinationProfileSession, archivePSTFilePath, 1, archivePSTDisplayName);
                        }
                        else {
                            ClientAppLogging.Log("Failed to create archive PST for storing items not moved to the cloud", TraceEventType.Error, 2000375);
                            // With no folder to hold the archive the migration cannot keep items
                            // that are not moved to the cloud, so the exception propagates to the
                            // caller.
                            throw new Exception("Unable to create archive PST for storing items not moved to the cloud");
                        }
                    }

                    if (IsAnyDataInScope(configuration))
                    {
                        // Results are seeded as Failed before the folder work, so a thrown
                        // special-folder error still leaves Failed recorded for every data scope.
                        AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                        
                        if(null != existingProfileSession) {
                            UpdateProgress(Resources.UpdateProgress_Finding_Special_Folders, 0.6, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            try {
                                // Special folders are found in the source session before
                                // MigrateStore runs. A failure is rethrown and aborts the
                                // migration.
                                FindSpecialFolders(existingProfileSession);
                            }
                            catch (System.Exception e) {
                                ClientAppLogging.Log("Error finding special folders.", e, System.Diagnostics.TraceEventType.Error, 2000389);
                                throw new Exception("Error finding special folders.", e);
                            }

                            UpdateProgress(Resources.UpdateProgress_Completed_Finding_Special_Folders, 0.7, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                            // Migrate all the data from the different folders into the selected store
                            UpdateProgress(Resources.UpdateProgress_Migrate_Data_File, 0.8, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                            try {
                                var destStoreToMigrateTo = destinationExchangeStore as RDOStore;

                                // MigrateStore reports its outcome through
                                // statistics.StoreMigrationCompleted rather than a return value.
                                // The value 9 matches the step number used in the progress calls
                                // around it.
                                MigrateStore(configuration, migrateFromStore, destStoreToMigrateTo, archivePST, 9, statistics);

                                // Update overall success based on store status
                                if(statistics.StoreMigrationCompleted) {
                                    UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Completed);
                                } else {
                                    UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                }
                            }
                            catch (System.Runtime.InteropServices.COMException e) {
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                ClientAppLogging.Log("Error migrating the store", e, System.Diagnostics.TraceEventType.Error, 2000390);
                            }
                            catch (System.Exception e) {
                                UpdateResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Failed);
                                ClientAppLogging.Log("Error migrating the store", e, System.Diagnostics.TraceEventType.Error, 2000391);
                            }
                        } else {
                            ClientAppLogging.Log("Cannot migrate store since ExistingProfileSession is null", System.Diagnostics.TraceEventType.Error, 2000391);
                        }
                    }
                    else
                    {
                        ClientAppLogging.Log("No data types are in scope, the Folder migration will be skipped", System.Diagnostics.TraceEventType.Verbose);
                        AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
                    }

                    // All Done !!
                    UpdateProgress(Resources.UpdateProgress_Completed_migration_of_the_main_data_file_successfully, 0.99, 9, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                }
            }

            // The session is released only when GetOffice365ProfileSession set its out flag. The
            // local variable takes whatever SafeLogOffAndReleaseSession returns.
            if (null != destinationProfileSession && closeDestinationSessionOnCompletion )
            {
                destinationProfileSession = SafeLogOffAndReleaseSession(destinationProfileSession, "MigrateDataScopes");
            }
        }
        
        /// <summary>
        /// Walks the session's stores in order and stops at the first store whose name exactly
        /// matches storeToMigrate (a case-sensitive comparison). The ref flags report whether any
        /// Exchange or IMAP store was seen among the stores visited before the scan stopped. A
        /// store that is returned is not released here, so the caller owns it. For example, with
        /// stores [PST "Archive", IMAP "me@x"], a target of "me@x" and excludeIMAPStore true, the
        /// method returns null and sets bHasIMAPStore true.
        /// </summary>
        static RDOStore GetSourceStoreForMigration(string storeToMigrate,
                RDOSession sourceProfileSession,
                bool excludeExchangeStore,
                bool excludeIMAPStore,
                ref bool bHasExchangeStore,
                ref bool bHasIMAPStore)
        {
            RDOStore result      = null;
            // The flags are reset here, so values passed in by the caller are overwritten.
            bHasExchangeStore   = false;
            bHasIMAPStore       = false;
            var stores          = sourceProfileSession.Stores;
            if ((null != stores) && (stores.Count >= 1))
            {
                // The Stores collection is indexed from 1 to Count inclusive.
                for (var storeIx = 1; storeIx <= stores.Count; ++storeIx)
                {
                    try
                    {
                        var store = stores.Item(storeIx);
                        var storeKind = TxStoreKind.skUnknown;
                        var storeName = SafeGetStoreNameAndKind(store, ref storeKind);
                        ClientAppLogging.Log($"Store[{storeIx}] '{storeName}' is of type :{storeKind}", TraceEventType.Verbose);

                        // Only attempt to migrate the store with the given name.
                        if (storeKind == TxStoreKind.skPrimaryExchangeMailbox)
                        {
                            bHasExchangeStore = true;  // Though this accounts for ExchUC mailboxes as well
                            if (storeName == storeToMigrate)
                            {
                                if (excludeExchangeStore)
                                {
                                    ClientAppLogging.Log($"Selected store {storeName} is {storeKind}. Will use no store as source for migration", TraceEventType.Verbose);
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Will use store {storeName} ({storeKind}) as source for migration",TraceEventType.Verbose);
                                    result = store;
                                }
                                break;
                            }
                        }
                        else if (storeKind == TxStoreKind.skDelegateExchangeMailbox)
                        {
                            bHasExchangeStore = true;  // Though this accounts for ExchUC mailboxes as well
                        }
                        else if (storeKind == TxStoreKind.skIMAP4)
                        {
                            bHasIMAPStore = true;
                            if (storeName == storeToMigrate)
                            {
                                if (excludeIMAPStore)
                                {
                                    ClientAppLogging.Log($"Selected store {storeName} is {storeKind}. Will use no store as source for migration", TraceEventType.Verbose);
                                }
                                else
                                {
                                    ClientAppLogging.Log($"Will use store {storeName} ({storeKind}) as source for migration",TraceEventType.Verbose);
                                  result = store;
                                }
                                break;
                            }
                        }
                        else if (storeName == storeToMigrate)
                        {
                            // This catches things like PST and Public Folders
                            ClientAppLogging.Log($"Will use store {storeName} ({storeKind}) as source for migration",TraceEventType.Verbose);
                            result = store;
                            break;
                        }

                        // Only stores that were not chosen are released. Every chosen store leaves
                        // through a break above, before this line.
                        SafeReleaseComObject(store);
                    }
                    catch (Exception e)
                    {
                        // An exception ends the loop, so the method returns null together with
                        // whatever flags were set for the stores already visited.
                        ClientAppLogging.Log(
                            "Exception finding the correct store to migrate. Continuing to the next store", e,
                            System.Diagnostics.TraceEventType.Error, 2000351);
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes each account on the source session to the verbose log. Each account has its own
        /// try, so a failure on one is logged and the rest are still listed. The outer try covers
        /// errors while reading the Accounts collection itself.
        /// </summary>
        private void LogAccountsOnSourceProfileSession(string sourceProfileName, RDOSession sourceProfileSession)
        {
            try
            {
                if (null != sourceProfileSession.Accounts)
                {
                    ClientAppLogging.Log($"List all accounts on existing profile: {sourceProfileName} ({sourceProfileSession.Accounts.Count})", TraceEventType.Verbose);

                    foreach (RDOAccount rdoAccount in sourceProfileSession.Accounts)
                    {
                        try
                        {
                            LogAccountInformation(rdoAccount, TraceEventType.Verbose);
                        }
                        catch (Exception e)
                        {
                            ClientAppLogging.Log($"Error logging the source profile account item '{rdoAccount.Name}'", e, System.Diagnostics.TraceEventType.Error, 2000361);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ClientAppLogging.Log($"Error logging the source profile accounts", e, System.Diagnostics.TraceEventType.Error, 2000361);
            }
        }



        /// <summary>
        /// Creates a Redemption session and logs on to the named profile. On a MAPI_E_TIMEOUT or
        /// MAPI_E_CALL_FAILED error it waits five seconds and tries once more. Any other error, or
        /// a second failure, returns null. Every message is appended to sb, and when no session
        /// results, that text is sent as an issue report. On success it sets sourceIsExchange and
        /// the source mailbox type from the default store.
        /// </summary>
        RDOSession GetSourceProfileSession(string sourceProfileName, ClientMigrationStatistics statistics, ref bool sourceIsExchange, StringBuilder sb)
        {
            RDOSession sourceProfileSession = RedemptionLoader.new_RDOSession();
            
            try
            {
                var msg = $"Logon to source profile '{sourceProfileName}'." ;
                sb.AppendLine(msg);
                UpdateProgress($"Accessing profile '{sourceProfileName}'", 0, 1, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                ClientAppLogging.Log(msg, TraceEventType.Verbose);
                // The setting is applied before the first Logon, so the retry below reuses it.
                sourceProfileSession.MAPITimeoutShort = false;
                sourceProfileSession.Logon(sourceProfileName,System.Type.Missing, System.Type.Missing, System.Type.Missing,System.Type.Missing, System.Type.Missing);
            }
            catch (System.Exception e)
            {
                // The error kind is found by searching the exception's full text for the MAPI
                // error name, so a match anywhere in the message or stack trace counts.
                if (e.ToString().Contains("MAPI_E_TIMEOUT"))
                {
                    var msg0 = "Timeout exception while signing in to old Outlook profile.";
                    sb.AppendLine(msg0);
                    ClientAppLogging.Log(msg0, TraceEventType.Error, 2000341);

                    // Try again after 5 seconds
                    Thread.Sleep(5000);

                    try
                    {
                        ClientAppLogging.Log("Logon to source profile after initial timeout.", TraceEventType.Error, 2000342);
                        sourceProfileSession.Logon(sourceProfileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                        ClientAppLogging.Log("Successfully signed in to old profile after initial timeout.", TraceEventType.Verbose);
                    }
                    catch (System.Exception e1)
                    {
                        // Check is it another TimeOut error or not
                        if (e1.ToString().Contains("MAPI_E_TIMEOUT"))
                        {
                            var msg1 = "Timeout exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, TraceEventType.Error, 2000343);
                        }
                        else
                        {
                            var msg1 = "Exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg1);
                            sb.AppendLine(e1.Message);
                            ClientAppLogging.Log(msg1, e1, TraceEventType.Error, 2000343);
                        }

                        // At this point we've had two errors trying to sign in
                        sourceProfileSession = null;
                    }
                }
                else if (e.ToString().Contains("MAPI_E_CALL_FAILED"))
                {
                    var msg0 = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile.";
                    sb.AppendLine(msg0);
                    ClientAppLogging.Log(msg0, TraceEventType.Error, 2000341);

                    // Try again after 5 seconds
                    Thread.Sleep(5000);

                    try
                    {
                        ClientAppLogging.Log("Signing in to old profile after initial error.", TraceEventType.Error, 2000342);
                        sourceProfileSession.Logon(sourceProfileName, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                        ClientAppLogging.Log("Successfully signed in to old profile after initial error.", TraceEventType.Verbose);
                    }
                    catch (System.Exception e1)
                    {
                        // Check is it another MAPI_E_CALL_FAILED error or not
                        if (e1.ToString().Contains("MAPI_E_CALL_FAILED"))
                        {
                            var msg1 = "MAPI_E_CALL_FAILED exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg1);
                            ClientAppLogging.Log(msg1, TraceEventType.Error, 2000343);
                        }
                        else
                        {
                            var msg1 = "Exception while signing in to old Outlook profile second time.";
                            sb.AppendLine(msg1);
                            sb.AppendLine(e1.Message);
                            ClientAppLogging.Log(msg1, e1, TraceEventType.Error, 2000343);
                        }

                        // At this point we've had two errors trying to sign in
                        sourceProfileSession = null;
                    }
                }
                else
                {
                    var msg1 = "Error while signing in to old Outlook profile.";
                    sb.AppendLine(msg1);
                    sb.AppendLine(e.Message);
                    ClientAppLogging.Log(msg1, e, TraceEventType.Error, 2000344);
                    sourceProfileSession = null;
                }
            }

            // Only a session that logged on reaches here. A failure to read its default store is
            // logged, and the session is still returned with sourceIsExchange unchanged.
            if (null != sourceProfileSession)
            {
                try
                {
                    var srcDefaultStore = sourceProfileSession.Stores.DefaultStore;
                    sourceIsExchange = IsExchangeStore(srcDefaultStore);

                    // The StoreKind value is recorded as text in the statistics.
                    statistics.SourceMailboxType = srcDefaultStore.StoreKind.ToString();
                    var name = SafeGetStoreName(srcDefaultStore);

                    ClientAppLogging.Log("Source Default store " + name + " is " + (sourceIsExchange ? "Exchange" : "Not Exchange"), TraceEventType.Warning);
                }
                catch(Exception e) {
                    ClientAppLogging.Log("Exception caught getting Source Default Store Type", e, System.Diagnostics.TraceEventType.Error, 2000381);
                }

            }
            else
            {
                // Send Issue Report
                var report = new IssueReport("Source Profile could not be opened for migration.");
                // sb holds every logon message gathered above, so the report shows the whole
                // sequence of attempts.
                report.AddIssue(sb.ToString());
                ClientOperations.SendIssueReport(report);

            }

            return sourceProfileSession;
        }

    }
}
