using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Serialization;
using Domain.Model;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Common.Constants;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using GALLANIX.Common.Types;

namespace MigrationEngine
{
    /// <summary>
    /// An engine for migrating a source store to a destination profile using Redemption.
    /// </summary>
    public partial class RedemptionEngine : IMigrationEngine, IProgressReporter
    {
        //-----------------------------------------------------------------------------
        // Migration support methods

        private bool CaptureSignatureSettings(RDOAccount sourceAcct, EmailData emailData)
        {
            bool capturedRelevantSettings = false;
            emailData.SignatureErrorReason = "Unknown";

            // The account for signature details is lost when Redemption opens a PST, 
            // the account didn't make it through the IMAPFolder migration op, 
            // or the Drive is enabled and the user is not an admin, 
            // so we need to do it beforehand or report that we can't
            if (null == sourceAcct)
            {
                ClientAppLogging.Log(string.Format("Can't capture signature settings from empty source profile account"),
                    TraceEventType.Warning);
                // A null account returns false, and the reason stays "Unknown" for the report.
                return capturedRelevantSettings;
            }

            try
            {
                ClientAppLogging.Log(
                    string.Format("Begin capture of signature settings from account '{0}'",
                        SafeGetAccountName(sourceAcct)), TraceEventType.Verbose);

                
                // Capture new signature
                int newSignatureTag = 0x0016001F;
                int replySignatureTag = 0x0017001F;
                dynamic newSigFilename = sourceAcct.Fields[newSignatureTag];
                // The field is read as dynamic, so the as-cast turns a non-string value into null
                // and it is treated as empty. An empty value never overwrites a signature captured
                // earlier, while a value that is still empty becomes String.Empty and counts as
                // captured.
                if (!String.IsNullOrEmpty(newSigFilename as string))
                {
                    emailData.DefaultSignatureNew = newSigFilename;
                    capturedRelevantSettings = true;
                }
                else if (String.IsNullOrEmpty(emailData.DefaultSignatureNew))
                {
                    emailData.DefaultSignatureNew = String.Empty;
                    capturedRelevantSettings = true;
                }
                else
                {
                    ClientAppLogging.Log(string.Format(
                        "Don't overwrite previously captured default '{0}' with empty signature",
                        emailData.DefaultSignatureNew), TraceEventType.Verbose);
                }

                // Capture reply signature
                dynamic replySigFilename = sourceAcct.Fields[replySignatureTag];
                // Unlike the new-signature check, this passes the dynamic value straight in, so a
                // non-string value is resolved at run time rather than treated as empty.
                if (!String.IsNullOrEmpty(replySigFilename))
                {
                    emailData.DefaultSignatureReply = replySigFilename;
                    capturedRelevantSettings = true;
                }
                else if (String.IsNullOrEmpty(emailData.DefaultSignatureReply))
                {
                    emailData.DefaultSignatureReply = String.Empty;
                    capturedRelevantSettings = true;
                }
                else
                {
                    ClientAppLogging.Log(
                        string.Format("Don't overwrite previously captured reply '{0}' with empty signature",
                            emailData.DefaultSignatureReply), TraceEventType.Verbose);
                }

                ClientAppLogging.Log("End capture of signature settings", TraceEventType.Verbose);

                // Success!
                emailData.SignatureErrorReason = "";
                // This is set only when both reads finish without an exception, even if neither
                // found a signature. The return value separately reports whether either field was
                // written.
                emailData.DefaultSignaturesCaptured = true;
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log(
                    string.Format("Error capturing the signature settings from the existing profile account '{0}'",
                        sourceAcct.Name), ex, TraceEventType.Error, (int) BravoTroErrorCodes.PSTDetailsGatheringError);
                // After an exception the fields already written keep their values, and
                // DefaultSignaturesCaptured keeps whatever it held before.
                emailData.SignatureErrorReason = "Could not capture signature settings due to " + ex.Message;
            }
            return capturedRelevantSettings;
        }

        /// <summary>
        /// For migration without destination profile 
        /// </summary>
        public DetailedResults NullMigration(DetailedResults detailedMigrationResults)
        {
            // Get migration configuration
            global::Domain.Model.Configuration configuration = null;

            ClientMigrationData migrationData = ClientOperations.RefreshClientMigrationDataInMemory;   // Helps so we don't have to hard reset the environment

            // Only the first store setting is used below, so at least one is required.
            if (migrationData.MigrationSettings.ConfigurationSettings.StoreSettings == null || migrationData.MigrationSettings.ConfigurationSettings.StoreSettings.Count < 1)
            {
                throw new Exception("Migration can not be completed due to a missing configuration setting.");
            }

            // specify only one store 
            var store = migrationData.MigrationSettings.ConfigurationSettings.StoreSettings[0];

            // Create configuration object from the web service specified data.
            configuration =  new global::Domain.Model.Configuration()
            {
                DestinationProfile = migrationData.MigrationSettings.ConfigurationSettings.ProfileName,
                MaxStoreSize = migrationData.MigrationSettings.PreReqs.MaxMailBoxSize,
                Scopes = new List<String>(store.Scopes),
                HistoricAppointmentDateThreshold = store.HistoricAppointmentDateThreshold,
                HistoricMailDateThreshold = store.HistoricMailDateThreshold,
                MigratedMailSizeCutoff_KB = store.MigratedMailSizeCutoff_KB,
                SourceStoreId = store.StoreID
            };

            if(configuration == null)
            {
                ClientAppLogging.Log("Configuration could not be constructed as defined during migration.", System.Diagnostics.TraceEventType.Error,
                    (int)BravoTroErrorCodes.ConfigurationCreationFailure);
                throw new Exception("Migration can not be completed due to an invalid configuration parameter.");
            }

            // Here for Migration without destination profile 
            UpdateProgress(Properties.Resources.UpdateProgress_Migration_Without_Outlook_Completed, 1.0, 8, TOTAL_NUMBER_OF_MIGRATION_TASKS, hasError: false, force: false);
            UpdateMilestones(Properties.Resources.UpdateProgress_Migration_with_no_Outlook_and_no_existing_profile_is_complete, true, false);
            // Every action in scope is recorded as Ignored, so the results still list each action
            // for this run.
            AddStatusInDetailedResultsIfKeyNotPresent(
                detailedMigrationResults,
                "Switch Profile",
                WebServiceConstants.Actions.ActionStatus.Ignored);
            AddResultForDataItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);
            AddResultForSettingItemsInScope(configuration, detailedMigrationResults, WebServiceConstants.Actions.ActionStatus.Ignored);

            // Empty statistics are sent because no scan or copy ran.
            TriggerMigrationComplete(true, detailedMigrationResults, false, new ClientMigrationStatistics());
            ClientAppLogging.Log("Null Migration complete :D", TraceEventType.Information);

            return detailedMigrationResults;
        }

        /// <summary>
        /// Returns true if the store being passed in is of type PST/Pst Unicode.
        /// </summary>
        /// <param name="store">Store instance to check.</param>
        /// <returns>True if store is PST/Pst Unicode, false otherwise.</returns>
        static bool IsStorePst(RDOStore store)
        {
            return store.StoreKind == TxStoreKind.skPstAnsi || store.StoreKind == TxStoreKind.skPstUnicode;
        }

        /// <summary>
        /// Copies messages between Outlook stores and files.
        /// </summary>
        /// <param name="configuration">Configuration object housed the slected scopes and date range data.</param>
        /// <param name="migrateFrom">The store to migrate messages from.</param>
        /// <param name="migrateTo">The store to migrate messages to.</param>
        /// <param name="archiveStore">Archive store if the source is Live and Archive is being migrated as well.</param>
        /// <param name="taskNumber">Task number in the current pass over the migration.</param>
        void MigrateStore(
			global::Domain.Model.Configuration configuration,
            RDOStore migrateFrom, 
            RDOStore migrateTo, 
            RDOStore archiveStore,
            int taskNumber,
            ClientMigrationStatistics statistics)
        {
            double sourceMailboxBytes = 0;
            // The scans below add to these counters, so they start at zero here.
            statistics.MR.NEW_NumSourceItems = 0;
            statistics.MR.NEW_NumSourceFolders = 0;
            statistics.MR.NEW_NumDestinationItemsPre = 0;
            try
            {
                // Scan-Source: "Scanning source mailbox"
                UpdateProgress(Properties.Resources.UpdateProgress_Scanning_Source_Folders, 0.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                // A failed scan leaves sourceMailboxBytes at 0, which below keeps the configured
                // size cutoff in force. The migration continues either way.
                sourceMailboxBytes = ScanSourceMailbox(configuration, migrateFrom.IPMRootFolder, statistics);
                ClientAppLogging.Log(string.Format("Scan of source mailbox returned size {0}", sourceMailboxBytes), TraceEventType.Verbose);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning source mailbox", ex, TraceEventType.Error, (int)BravoTroErrorCodes.SourceMailboxScanningException);
            }

            try
            {
                // Scan-Dest-Pre: "Scanning destination mailbox"
                UpdateProgress(Properties.Resources.UpdateProgress_Scanning_Destination_Folders, 0.05, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, false);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning destination mailbox (pre)", ex, TraceEventType.Error, (int)BravoTroErrorCodes.DestinationMailboxScanningException);
            }

            // Send an intermediate update after store scans
            ClientOperations.SendMigrationUpdate(
                new MigrationUpdate(
                    "Intermediate Migration Update - post store scans",
                    default(migrationUpdateMarkEnum),
                    statistics.MR));

            // Start a migration log
            StringBuilder sbMigrationTrace = new StringBuilder();

            sbMigrationTrace.AppendLine("Migration Trace");

            // Migrate-Copy: preparing to copy folders
            UpdateProgress(Properties.Resources.UpdateProgress_Preparing_to_copy_folders, 0.1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

            // The per-run counters start at zero so that the copy and the post scan below add
            // only this run's figures; the counts of the scans above were cleared before them.
            statistics.MR.NEW_NumDestinationItemsPost = 0;
            statistics.MR.NEW_NumItemsSuccess = 0;
            statistics.MR.NEW_NumItemsMigrated = 0;
            statistics.MR.NEW_NumItemsReplaced = 0;
            statistics.MR.NEW_NumItemsDeleted = 0;
            statistics.MR.NEW_NumMailboxesFail = 0;
            statistics.MR.NEW_NumItemsDeleted = 0;
            statistics.MR.NEW_NumItemsSkipped = 0;
            statistics.MR.NEW_NumItemsFail = 0;
            statistics.MR.NEW_NumItemsFailUnexpected = 0;
            statistics.MR.NEW_NumItemsFailExpected = 0;
            statistics.MR.NEW_NumFoldersSuccess = 0;
            statistics.MR.NEW_NumBatchesFail = 0;
            statistics.MR.NEW_NumFolderContentFail = 0;
            statistics.MR.NEW_NumFoldersFail = 0;
            statistics.MR.NEW_NumMailboxesFail = 0; 
            statistics.MR.TODATE_NumItemsMigrated = 0;
            statistics.MR.TODATE_PreviousNumItemsMigrated = 0; // deprecated

            RDOFolder topArchiveFolder = (null == archiveStore) ? null : archiveStore.IPMRootFolder;


            // The cutoff is configured in kilobytes and compared in bytes, so 500 KB becomes
            // 512000. With no configured value, noLimitToMailBytes is used.
            double cutoff = configuration.MigratedMailSizeCutoff_KB.HasValue ? configuration.MigratedMailSizeCutoff_KB.Value * 1024 : noLimitToMailBytes;
            // If the whole source mailbox is smaller than the cutoff, no item can exceed it.
            if (sourceMailboxBytes != 0 && sourceMailboxBytes < cutoff)
            {
                cutoff = noLimitToMailBytes;
            }


            // Migrate-Copy: copying the folders
            try
            {
                // Do the folder and item indexing
                MigrateFolders(configuration, migrateFrom.IPMRootFolder, migrateTo.IPMRootFolder, topArchiveFolder,
			        0.10,  // e.g. 10% of the way along this task
			        1.00,  // e.g. this task goes all the way to 100% done
			        taskNumber,
			        Properties.Resources.UpdateProgress_Verb_Copying,
			        "Copying",
			        statistics,
			        ref sbMigrationTrace,
			        configuration.HistoricMailDateThreshold,
			        configuration.HistoricAppointmentDateThreshold,
			        ref cutoff,
			        0);

                // Update migration progress.
                UpdateProgress(Properties.Resources.UpdateProgress_Completed_copying_folders, 1.0, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS);

                // If there was a clean run, denote that this store is complete
                // We only want to record one entry per store.
                // The last entry for this store will be used for success status.
                if (statistics.MR.NEW_NumItemsFail == 0 && statistics.MR.NEW_NumFoldersFail == 0)
                {
                    statistics.StoreMigrationCompleted = true;
                }
                else
                {
                    statistics.StoreMigrationCompleted = false;
                }
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log($"Exception in MigrateStore.", ex, TraceEventType.Error, (int)BravoTroErrorCodes.MigrateStoreException);
                statistics.StoreMigrationCompleted = false;
            }
            finally
            {
                // Put the trace log in the migration report.
                statistics.MR.TRACE_Migration = sbMigrationTrace.ToString();
            }

            try
            {
                // The post scan runs even after a failed copy, so the report still shows what
                // reached the destination. Its own failure is only logged and never changes
                // StoreMigrationCompleted.
                ScanDestinationMailbox(configuration, migrateTo.IPMRootFolder, statistics, true);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Exception scanning destination mailbox (post)", ex, TraceEventType.Error, (int)BravoTroErrorCodes.DestinationMailboxPostScanningException);
            }

            return;
        }

        /// <summary>
        /// Scans the source mailbox to determine size to estimate progress and check against the configuration preference.
        /// </summary>
        /// <param name="configuration">Configuration object containing selected scopes and date preferneces.</param>
        /// <param name="topFolder">Top folder to migrate.</param>
        double ScanSourceMailbox(global::Domain.Model.Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics)
        {
            // Run though all the subfolders in the sending folder and return the item size.
            StringBuilder sbCumulativeTrace = new StringBuilder();

            // Scan the mailbox and return the stats as well as the cumulative size from the folder scan.
            double totalSize = ScanSourceFolder(configuration, topFolder, statistics, sbCumulativeTrace);

            // Record the folder name and size to the report
            statistics.MR.SNAPSHOT_SourceMailbox = sbCumulativeTrace.ToString(0, Math.Min(sbCumulativeTrace.Length, AppSettings.MaxSOAPStringBytes));

            return totalSize;
        }

        /// <summary>
        /// Recursively scans the source folders in scope, counting their items and summing their sizes.
        /// </summary>
        /// <param name="configuration">Configuration object containing selected scopes and date preferences.</param>
        /// <param name="topFolder">Folder whose subfolders are scanned.</param>
        /// <returns>Cumulative size of the scanned folders.</returns>
        double ScanSourceFolder(global::Domain.Model.Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace)
        {
            double totalSize = 0;

            // Only direct subfolders are visited here; the recursion below walks deeper levels. A
            // folder out of scope is skipped together with its whole subtree.
            foreach (RDOFolder sourceFolder in topFolder.Folders)
            {
                string scope;
                if (FolderInAllowedScope(configuration, sourceFolder, out scope))
                {
                    // The size is taken before the item counting, so it still counts toward the
                    // total when the counting throws.
                    double folderSize = CalculateFolderSize(sourceFolder, true);
                    totalSize += folderSize;
                    statistics.MR.NEW_NumSourceFolders++;

                    RDOItems items = sourceFolder.Items;
                    int itemCount = items.Count;
                    // With no date threshold every item counts as in range. The figure written to
                    // the trace is this one, not the raw count.
                    int itemsInRange = itemCount;
                    try
                    {
                        switch (scope)
                        {
                            case "Mail":
                                statistics.UnfilteredItemsInSource += itemCount;
                                statistics.UnfilteredMessagesInSource += itemCount;
                                // The MAPI columns are set so the filtered count below can use the
                                // date and flag fields it compares on.
                                items.MAPITable.Columns = "To, Body, EntryID, ReceivedTime";
                                if (configuration.HistoricMailDateThreshold.HasValue)
                                {
                                    DateTime threshold = configuration.HistoricMailDateThreshold.Value;
                                    string filter = string.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}'", threshold);
                                    itemsInRange = items.Restrict(filter).Count;
                                }
                                statistics.NumberOfMessagesInSource += itemsInRange;
                                statistics.MR.NEW_NumSourceItems += itemsInRange;
                                break;

                            case "Calendar":
                                statistics.UnfilteredAppointmentsInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                items.MAPITable.Columns = "To, Body, EntryID, Start, End, IsRecurring, Subject";
                                if (configuration.HistoricAppointmentDateThreshold.HasValue)
                                {
                                    DateTime threshold = configuration.HistoricAppointmentDateThreshold.Value;
                                    // Recurring appointments always count, since an old start can
                                    // still have occurrences after the threshold.
                                    string filter = string.Format("[End] > '{0:yyyy'-'MM'-'dd}' OR [IsRecurring] = 'True'", threshold);
                                    itemsInRange = items.Restrict(filter).Count;
                                }
                                statistics.NumberOfAppointmentsInSource += itemsInRange;
                                statistics.MR.NEW_NumSourceItems += itemsInRange;
                                break;

                            case "Journal Items":
                            case "Tasks":
                                statistics.UnfilteredTasksInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                items.MAPITable.Columns = "To, Body, EntryID, DueDate, Subject, Complete";
                                // The appointment threshold only switches on the filter; the date
                                // itself is not used. Only incomplete tasks and journal items are
                                // counted then.
                                if (configuration.HistoricAppointmentDateThreshold.HasValue)
                                {
                                    string filter = "[Complete] = 'False'";
                                    itemsInRange = items.Restrict(filter).Count;
                                }
                                statistics.NumberOfTasksInSource += itemsInRange;
                                statistics.MR.NEW_NumSourceItems += itemsInRange;
                                break;

                            case "Sent Items":
                            case "Deleted Items":
                                statistics.UnfilteredMessagesInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                items.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";
                                if (configuration.HistoricMailDateThreshold.HasValue)
                                {
                                    DateTime threshold = configuration.HistoricMailDateThreshold.Value;
                                    // Sent and deleted items are filtered on their last change
                                    // time, not on when they were received.
                                    string filter = string.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", threshold);
                                    itemsInRange = items.Restrict(filter).Count;
                                }
                                statistics.NumberOfMessagesInSource += itemsInRange;
                                statistics.MR.NEW_NumSourceItems += itemsInRange;
                                break;

                            case "Contacts":
                                statistics.UnfilteredContactsInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                statistics.NumberOfContactsInSource += itemCount;
                                statistics.MR.NEW_NumSourceItems += itemCount;
                                break;

                            case "Notes":
                                statistics.UnfilteredNotesInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                statistics.NumberOfNotesInSource += itemCount;
                                statistics.MR.NEW_NumSourceItems += itemCount;
                                break;

                            // Folders in scope with no named scope are counted as messages,
                            // without any date filter.
                            default:
                                statistics.NumberOfMessagesInSource += itemCount;
                                statistics.UnfilteredMessagesInSource += itemCount;
                                statistics.UnfilteredItemsInSource += itemCount;
                                statistics.MR.NEW_NumSourceItems += itemCount;
                                break;
                        }

                        // The subtree's size is added inside the try, so an error in this folder's
                        // counting also skips its subfolders' sizes and counts.
                        totalSize += ScanSourceFolder(configuration, sourceFolder, statistics, sbCumulativeTrace);
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Error scanning source sourceFolder {0}.", sourceFolder.Name);
                        ClientAppLogging.Log(message, ex, TraceEventType.Error, (int)BravoTroErrorCodes.SourceFolderScanningException);
                        statistics.RecordError(ex.Message, message);
                    }

                    // Each folder line is appended after its subfolders' lines, so children come
                    // before their parent in the trace.
                    sbCumulativeTrace.AppendLine(string.Format("{0} {1}", sourceFolder.Name, itemsInRange));
                }
                else
                {
                    ClientAppLogging.Log("Source sourceFolder " + sourceFolder.Name + " not included in the specified scopes - not counting.", TraceEventType.Verbose);
                }
            }

            return totalSize;
        }

        /// <summary>
        /// Scans the destination mailbox and stores the number of items found in the appropriate statistics pre or post field.
        /// </summary>
        /// <param name="configuration">Configuration object containing selected scopes and date options.</param>
        /// <param name="topFolder">Top folder in the mailbox to scan.</param>
        void ScanDestinationMailbox(global::Domain.Model.Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, bool post)
        {
            // Run though all the subfolders in the destination folder and count the number of destination items.
            StringBuilder sbCumulativeTrace = new StringBuilder();

            // Scan the destination mailbox and return the cumulative number of items. 
            int cumulativeNumberOfItems = 0;
            ScanDestinationFolder(configuration, topFolder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);

            // Get the folder names and number of items to be used to indicate number of items in destination.
            if (post)
            {
                // Both scan variants add to their totals instead of replacing them, so each relies
                // on its counter already being reset before it runs.
                statistics.MR.NEW_NumDestinationItemsPost += cumulativeNumberOfItems;
                statistics.MR.SNAPSHOT_DestinationMailboxPost = sbCumulativeTrace.ToString(0, Math.Min(sbCumulativeTrace.Length, AppSettings.MaxSOAPStringBytes));
            }
            else
            {
                statistics.MR.NEW_NumDestinationItemsPre += cumulativeNumberOfItems;
                statistics.MR.SNAPSHOT_DestinationMailboxPre = sbCumulativeTrace.ToString(0, Math.Min(sbCumulativeTrace.Length, AppSettings.MaxSOAPStringBytes));
            }
        }

        /// <summary>
        /// Recursively counts the items in the destination folders that are in scope.
        /// </summary>
        /// <param name="configuration">Configuration object containing selected scopes and date options.</param>
        /// <param name="topFolder">Folder whose subfolders are scanned.</param>
        void ScanDestinationFolder(global::Domain.Model.Configuration configuration, RDOFolder topFolder, ClientMigrationStatistics statistics, StringBuilder sbCumulativeTrace, ref int cumulativeNumberOfItems)
        {
            foreach (RDOFolder destinationFolder in topFolder.Folders)
            {
                string folderName = destinationFolder.Name;
                string scope;
                if (FolderInAllowedScope(configuration, destinationFolder, out scope))
                {
                    try
                    {
                        // A folder's count excludes its subfolders; they are added by the
                        // recursive call. An exception skips both this folder's trace line and its
                        // subtree, while any count already added stays in the total.
                        int itemCount = destinationFolder.Items.Count;
                        cumulativeNumberOfItems += itemCount;
                        ScanDestinationFolder(configuration, destinationFolder, statistics, sbCumulativeTrace, ref cumulativeNumberOfItems);
                        sbCumulativeTrace.AppendLine(string.Format("{0} {1}", destinationFolder.Name, itemCount));
                    }
                    catch (Exception ex)
                    {
                        string message = string.Format("Error scanning dest sourceFolder {0} but continuing with remaining folders.", folderName);
                        ClientAppLogging.Log(message, ex, TraceEventType.Error, (int)BravoTroErrorCodes.DestinationFolderScanningException);
                        statistics.RecordError(ex.Message, message);
                    }
                }
                else
                {
                    ClientAppLogging.Log("Destination Folder " + folderName + " not included in the specified scopes - not counting.", TraceEventType.Verbose);
                }
            }
        }
    }
}
