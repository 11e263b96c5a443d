/*
 * Copies the child folders of a source RDO folder into a destination folder tree, one nesting
 * level per call, and can send older or over-budget content to a parallel archive tree. Each call
 * first filters the children by scope, sorting them only at the top level. Each in-scope folder is
 * then handled one of three ways: copied whole, synced item by item into a matching or new
 * destination folder with a duplicate check, or archived wholesale. The progress slice, the
 * cumulative trace builder and the statistics object are passed down each recursive call, so
 * counts and trace lines build up across the whole tree. Disk-full and out-of-memory MAPI errors
 * are rethrown to stop the run, while other failures are logged and the loop moves on to the next
 * folder.
 */
using Domain.Model;
using MigrationEngine.Domain;
using MigrationEngine.Properties;
using Redemption;
using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace MigrationEngine
{
    public partial class RedemptionEngine
    {
        /// <summary>
        /// Migrates each in-scope child of sourceTopFolder into destTopFolder. completionRangeStart
        /// to completionRangeEnd is the share of the task's progress bar that this call owns, and
        /// it is split evenly among the children. archiveTopFolder may be null; then nothing is
        /// diverted and every folder takes the copy route. remainingBytesOfMailToMigrateInFolder
        /// goes down as mail is accepted and is set to 0 when the budget runs out. When it equals
        /// noLimitToMailBytes no byte cap applies. level is 0 on the first call and goes up by one
        /// on each recursion.
        /// </summary>
        private void MigrateFolders(Configuration configuration, RDOFolder sourceTopFolder, RDOFolder destTopFolder, RDOFolder archiveTopFolder, double completionRangeStart,
    double completionRangeEnd, int taskNumber, string verbForUIProgress, string verbForLog, ClientMigrationStatistics statistics, ref StringBuilder sbCumulativeTrace,
    DateTime? historicMailDateThreshold, DateTime? historicAppointmentDateThreshold, ref double remainingBytesOfMailToMigrateInFolder, int level = 0)
        { // recursive
            RDOFolders childFolders = sourceTopFolder.Folders;
            // The cast to RDOFolder2 is needed for GetAllChildFolders. FindFolder later looks up
            // each destination name in this collection, so an existing destination child is reused
            // instead of being created again.
            RDOFolders destFolders = ((RDOFolder2)destTopFolder).GetAllChildFolders();

            int folderNum = 0;
            int folderCount = childFolders.Count;
            // Each child's share of the progress range. Example: a range of 0.2 to 0.6 with 4
            // children gives 0.1, so the third child (folderNum 2) reports at 0.4 and its
            // recursion gets 0.4 to 0.5. Math.Max keeps the divisor at least 1, so a folder with
            // no children does not divide by zero.
            double childOutOf1 = (completionRangeEnd - completionRangeStart) / Math.Max(folderCount, 1);
            List<RDOFolder> foldersInScope = new List<RDOFolder>();

            // The first pass only decides scope. Out-of-scope folders get a "Not in scope" trace
            // line and are left out of foldersInScope, so the main loop never sees them.
            foreach (RDOFolder sourceFolder in childFolders)
            {
                string sourceFolderName = sourceFolder.Name;
                if (FolderInAllowedScope(configuration, sourceFolder, out string sourceFolderType))
                {
                    ClientAppLogging.Log($"Folder {sourceFolderName} type: {sourceFolderType}  is included in the specified scopes.", TraceEventType.Verbose);
                    foldersInScope.Add(sourceFolder);
                }
                else
                {
                    ClientAppLogging.Log($"Folder {sourceFolderName} type: {sourceFolderType} is not included in the specified scopes - not migrating.", TraceEventType.Verbose);
                    sbCumulativeTrace.AppendLine(string.Format("{0}: Not in scope", sourceFolderName));
                }
            }

            // SortFolderMigrationOrder reorders only the top level. Nested children are processed
            // in the order the store enumerates them.
            if (level == 0)
            {
                foldersInScope = SortFolderMigrationOrder(configuration, foldersInScope);
            }

            // Main pass. Each folder is routed to a whole-tree copy, an item-by-item sync into a
            // found or newly created destination folder, or a wholesale copy into the archive
            // tree.
            foreach (RDOFolder sourceFolder in foldersInScope)
            {
                string sourceFolderName = sourceFolder.Name;
                string sourceFolderType;
                bool outOfNamespace = false;

                //Strip any '(This computer only)' suffix from the source folder name. This text was being added by the root folders of personal folders (.pst) files
                //only added into destFolders name string, that'll solve the problem
                string destFoldersName = sourceFolderName;
                // Example: "Personal (This computer only)" becomes "Personal". The shorter name is
                // used for destination and archive lookups, creation and trace lines.
                // sourceFolderName keeps the original text for logs.
                if (destFoldersName.EndsWith(" (This computer only)"))
                {
                    destFoldersName = destFoldersName.Replace(" (This computer only)", "");
                    ClientAppLogging.Log(string.Format("Dropping '(This computer only)' from folder name in source {0} to destination {1}", sourceFolderName, destFoldersName), TraceEventType.Information);
                }

                // This second scope check also returns sourceFolderType, which the routing below
                // depends on. A folder that fails it is logged and skipped.
                if (!FolderInAllowedScope(configuration, sourceFolder, out sourceFolderType))
                {
                    ClientAppLogging.Log(string.Format("Skipping sourceFolder {0} type: {1} which is not in scope of migration",
                        sourceFolderName, sourceFolderType), TraceEventType.Information);
                    continue;
                }

                //determine how big an individual folder we allow to migrate in the main archive when the user has exceeded size or date limits
                //Consider level 0 for sent items and items in INBOX only - everything else migrated or archived with unlimited size
                if ((archiveTopFolder == null) || (remainingBytesOfMailToMigrateInFolder == noLimitToMailBytes) || (sourceFolderType == "Calendar") || (sourceFolderType == "Tasks") || (sourceFolderType == "Notes") || (sourceFolderType == "Contacts") || (sourceFolderType == "Journal Items")
                    || ((level == 0) && ((destFoldersName.Equals("inbox", StringComparison.InvariantCultureIgnoreCase)) || (destFoldersName.Equals(Resources.FolderName_Inbox, StringComparison.InvariantCultureIgnoreCase)) ||
                    (destFoldersName.Equals("sent items", StringComparison.InvariantCultureIgnoreCase)) || (destFoldersName.Equals(Resources.FolderName_SentItems, StringComparison.InvariantCultureIgnoreCase)) || (sourceFolderType == "Sent Items")
                    )))
                {
                    // This branch runs when there is no archive, no byte cap, a calendar, task,
                    // note, contact or journal folder, or a level-0 inbox or sent folder. Every
                    // other folder goes to the else branch at the end of the loop and is archived
                    // whole.
                    UpdateProgress(String.Format(Resources.UpdateProgress_0_1, verbForUIProgress, sourceFolderName), completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                    // A null result means the destination has no child with this name yet. That
                    // leads to the creation or whole-copy logic below.
                    RDOFolder destFolder = FindFolder(destFolders, destFoldersName);
                    int nCopied;

                    try
                    {
                        nCopied = 0;
                        if (destFolder == null)
                        {
                            //Top level folders with standard names are copied whole; all others are created and filled item by item.
                            List<string> standardFolderNames = new List<string>()
                            {
                                "INBOX", "SENT ITEMS", "DELETED ITEMS", "OUTBOX", "RSS FEEDS", "SEARCH FOLDERS", "DRAFTS", "JUNK E-MAIL", "CONTACTS",
                                "SUGGESTED CONTACTS", "CALENDAR", "NOTES", "TASKS"
                            };
                            //Also use the Culture of the machine
                            try
                            {
                                // The localized names from Resources are upper-cased so the
                                // Contains test below, which upper-cases the destination name,
                                // also matches standard folders on a non-English machine. If
                                // building this list throws, only the localized names are lost and
                                // the English list still applies.
                                var cultureSpecificFolderNames = new List<string>()
                                {
                                    Resources.FolderName_Calendar.ToUpperInvariant(),
                                    Resources.FolderName_Contacts.ToUpperInvariant(),
                                    Resources.FolderName_DeletedItems.ToUpperInvariant(),
                                    Resources.FolderName_Drafts.ToUpperInvariant(),
                                    Resources.FolderName_Inbox.ToUpperInvariant(),
                                    Resources.FolderName_Journal.ToUpperInvariant(),
                                    Resources.FolderName_JunkEmail.ToUpperInvariant(),
                                    Resources.FolderName_Notes.ToUpperInvariant(),
                                    Resources.FolderName_Outbox.ToUpperInvariant(),
                                    Resources.FolderName_RSSFeeds.ToUpperInvariant(),
                                    Resources.FolderName_SearchFolders.ToUpperInvariant(),
                                    Resources.FolderName_SentItems.ToUpperInvariant(),
                                    Resources.FolderName_SuggestedContacts.ToUpperInvariant(),
                                    Resources.FolderName_Tasks.ToUpperInvariant()
                                };
                                standardFolderNames.AddRange(cultureSpecificFolderNames);
                            }
                            catch (Exception cultureExc)
                            {
                                ClientAppLogging.Log(string.Format("Exception attempting to add culture specific folder names for '{0}' to the list of standard names",
                                    System.Globalization.CultureInfo.CurrentCulture.Name), cultureExc, TraceEventType.Error, 7575757);
                            }

                            // Chooses between creating an empty folder and copying the whole
                            // folder. At level 0, a name such as "Inbox" (upper-cased to "INBOX")
                            // that is in the list goes to the whole-tree CopyTo in the else
                            // branch. Any nested folder, or a top-level folder with a name not in
                            // the list, is created here and filled item by item further down.
                            if ((level > 0) || (!standardFolderNames.Contains(destFoldersName.ToUpperInvariant()))) //don't rename standard folders so we can match them
                            {
                                // The source's default-folder kind sets the new folder's type only
                                // at levels 0 and 1. Deeper folders are created with Type.Missing
                                // as the type argument.
                                rdoDefaultFolders foldertype = SafeGetDefaultFolderEnum(sourceFolder);
                                try
                                {
                                    UpdateProgress(String.Format(Resources.UpdateProgress_Creating_folder_0_in_1, destFoldersName, sourceTopFolder.Name), completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                    if (level <= 1)
                                    {
                                        destFolder = destTopFolder.Folders.Add(destFoldersName, foldertype);
                                    }
                                    else
                                    {
                                        destFolder = destTopFolder.Folders.Add(destFoldersName, Type.Missing);
                                    }

                                    // A null return with no exception counts as a failed folder.
                                    // continue then leaves this folder without syncing items,
                                    // recursing or reaching the success count at the end of the
                                    // loop body.
                                    if (destFolder == null)
                                    {
                                        string message = String.Format("New Folder: '{0}' was not created with folderType '{1}'at level '{2}' for unknown reason.",
                                            destFoldersName, foldertype.ToString(), level);
                                        ClientAppLogging.Log(message, TraceEventType.Error, 2000410);

                                        statistics.MR.NEW_NumFoldersFail += 1;
                                        statistics.RecordError(destFoldersName, message);
                                        outOfNamespace = true;
                                        continue;
                                    }

                                    ClientAppLogging.Log(String.Format("New Folder: {0} was created with type '{1}'. Proceed to copy items.", destFoldersName, foldertype.ToString()), TraceEventType.Verbose);
                                    // The trace line and the two counters are written only after a
                                    // non-null folder comes back, so a folder is never counted as
                                    // created and failed in the same attempt.
                                    sbCumulativeTrace.AppendLine(string.Format("{0} created", destFoldersName));

                                    statistics.MR.NEW_NumFoldersSuccess += 1;
                                    statistics.NumberOfFoldersCreated++;
                                }
                                catch (Exception createExc)
                                {
                                    // When creation throws, the original error is logged and
                                    // recorded, and then one retry is made under a new name.
                                    string message = String.Format("Exception: New Folder: '{0}' could not be created with folderType '{1}' at level {2}. {3}",
                                        destFoldersName, foldertype.ToString(), level, createExc.Message);
                                    ClientAppLogging.Log(message, createExc, TraceEventType.Error, 2000411);

                                    statistics.RecordError(destFoldersName, message);

                                    // Example: "Projects" becomes "Projects (recovered)". The
                                    // retry uses the same level rule for the folder type as the
                                    // first attempt.
                                    string newFolderName = destFoldersName + " (recovered)";
                                    try
                                    {
                                        if (level <= 1)
                                        {
                                            destFolder = destTopFolder.Folders.Add(newFolderName, foldertype);
                                        }
                                        else
                                        {
                                            destFolder = destTopFolder.Folders.Add(newFolderName, Type.Missing);
                                        }
                                        // If the alternate folder is null or its creation throws,
                                        // the folder counts as failed and continue moves on to the
                                        // next source folder. Nothing is copied into it.
                                        if (destFolder == null)
                                        {
                                            ClientAppLogging.Log(string.Format("Alternate Folder: '{0}' was not created with folderType '{1}'", newFolderName, foldertype.ToString()),
                                                TraceEventType.Error, 2000410);
                                            statistics.MR.NEW_NumFoldersFail += 1;
                                            outOfNamespace = true;
                                            continue;
                                        }

                                        ClientAppLogging.Log(String.Format("Alternate Folder: {0} was created with type '{1}' in place of '{2}'. Proceed to copy items.",
                                            newFolderName, foldertype.ToString(), destFoldersName), TraceEventType.Verbose);
                                        // The trace records both names, so the report shows where
                                        // the content of the folder that could not be created
                                        // went.
                                        sbCumulativeTrace.AppendLine(string.Format("{0} created in place of {1}", newFolderName, destFoldersName));

                                        statistics.MR.NEW_NumFoldersSuccess += 1;
                                        statistics.NumberOfFoldersCreated++;

                                        statistics.RecordError(destFoldersName, message);
                                    }
                                    catch (Exception createExc2)
                                    {
                                        message = String.Format("Exception: Alternate Folder: {0} could not be created with folderType '{1}' at level {2}.",
                                            newFolderName, foldertype.ToString(), level);
                                        ClientAppLogging.Log(message, createExc2, TraceEventType.Error, 2000411);
                                        statistics.MR.NEW_NumFoldersFail += 1;
                                        outOfNamespace = true;
                                        continue;
                                    }
                                }
                            }
                            else
                            {
                                // Whole-tree copy route. CountFolderItems walks the source tree.
                                // It returns the item total and adds the folder total to
                                // folderTreeCount through the ref argument. The statistics come
                                // from this walk, not from the copy itself.
                                int folderTreeCount = 0;
                                int itemTreeCount = CountFolderItems(statistics, sourceFolder, sourceFolderType, ref folderTreeCount);
                                ClientAppLogging.Log(String.Format("Creating {0} in {1} and copying the contents of {2} items.", destFoldersName, destTopFolder.Name, itemTreeCount), TraceEventType.Verbose);
                                UpdateProgress(String.Format(Resources.UpdateProgress_0_whole_folder_1_from_2_3_items, verbForUIProgress, destFoldersName, sourceTopFolder.Name, itemTreeCount),
                                    completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                // CopyTo places the source folder, with its contents, under
                                // destTopFolder in one call. No per-item duplicate check happens
                                // on this route.
                                sourceFolder.CopyTo(destTopFolder);
                                nCopied = itemTreeCount;

                                // The folder count from the walk feeds both the success and the
                                // created counters, and the whole copy adds one to the
                                // copied-trees counter.
                                statistics.MR.NEW_NumFoldersSuccess += folderTreeCount;
                                statistics.NumberOfFoldersCreated += folderTreeCount;
                                statistics.NumberOfFolderTreesCopied++;
                                statistics.MR.NEW_NumItemsSuccess += nCopied;

                                UpdateProgress(String.Format(Resources.UpdateProgress_0_1_items_from_2, verbForUIProgress, nCopied, destFoldersName),
                                    completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                sbCumulativeTrace.AppendLine(string.Format("{0} and subfolders copied: {1}", destFoldersName, nCopied));
                                // continue skips the item sync, archiving and recursion below,
                                // because the whole subtree has already been copied.
                                continue;
                            }
                        } //desination folder

                        // Guards the item sync against a missing destination. Such a folder counts
                        // as failed and none of the sync, archive or recursion steps run for it.
                        if (destFolder == null)
                        {
                            sbCumulativeTrace.AppendLine(string.Format("{0} does not exist and could not be created", destFoldersName, nCopied));
                            ClientAppLogging.Log(String.Format("Can't copy into null folder '{0}'", destFoldersName), TraceEventType.Error, 7575757);
                            statistics.MR.NEW_NumFoldersFail += 1;
                            outOfNamespace = true;
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Finding items to sync in {0}", sourceFolderName), TraceEventType.Verbose);
                            // This progress report reuses the folder's slot position, folderNum
                            // times childOutOf1 past the range start, like every other report for
                            // this folder.
                            UpdateProgress(Resources.UpdateProgress_Indexing_ + sourceFolderName, completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            // Sets the destination table's columns to To and Body before the
                            // destination items are read for the duplicate checks below.
                            destFolder.Items.MAPITable.Columns = "To, Body";

                            //determine which messages in the source folder are already synced
                            RDOItems incrementalItems = null;
                            // When set, incrementalItems is the subset to migrate and
                            // archivedItems is the matching subset for the archive tree. Both stay
                            // null when the type has no threshold, and then every item in the
                            // folder is a candidate for migration.
                            RDOItems archivedItems = null;
                            switch (sourceFolderType)
                            {
                                case "Mail":
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID, ReceivedTime";
                                    if (historicMailDateThreshold != null) //we're only migrating most recent mail to Exchange - split folder content
                                    {
                                        DateTime historicDate = historicMailDateThreshold.Value;
                                        // The threshold is written as a quoted year, month and day
                                        // joined by literal hyphens. Mail received after that
                                        // value migrates. When an archive folder exists, mail
                                        // received on or before it is archived. The two filters
                                        // split on the same formatted value.
                                        string dateFilter = String.Format("[ReceivedTime] > '{0:yyyy'-'MM'-'dd}'", historicDate); //most recent mail
                                        incrementalItems = sourceFolder.Items.Restrict(dateFilter);
                                        // The migrating subset is sorted by ReceivedTime, so it is
                                        // copied in received order.
                                        incrementalItems.Sort("ReceivedTime");
                                        if (archiveTopFolder != null)
                                        {
                                            string archiveFilter = String.Format("[ReceivedTime] <= '{0:yyyy'-'MM'-'dd}'", historicDate);
                                            archivedItems = sourceFolder.Items.Restrict(archiveFilter);
                                        }
                                    }
                                    else sourceFolder.Items.MAPITable.Sort("ReceivedTime");
                                    break;
                                case "Calendar":
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID, Start, End, IsRecurring, Subject";
                                    if (historicAppointmentDateThreshold != null)
                                    {
                                        DateTime historicDate = historicAppointmentDateThreshold.Value;
                                        // Example: a single meeting that ended before the
                                        // threshold is matched by the archive filter below. A
                                        // recurring series whose dates are all older still
                                        // migrates because of the IsRecurring clause.
                                        string dateFilter = String.Format("[End] > '{0:yyyy'-'MM'-'dd}' OR [IsRecurring] = 'True'", historicDate); //since we don't have access to recurring dates - any series is considered active
                                        incrementalItems = sourceFolder.Items.Restrict(dateFilter);
                                        incrementalItems.Sort("Start");
                                        if (archiveTopFolder != null)
                                        {
                                            // The complement of the filter above: single items that ended by the threshold.
                                            string archiveFilter = String.Format("[End] <= '{0:yyyy'-'MM'-'dd}' AND [IsRecurring] = 'False'", historicDate);
                                            archivedItems = sourceFolder.Items.Restrict(archiveFilter);
                                        }
                                    }
                                    else sourceFolder.Items.MAPITable.Sort("Start");
                                    break;
                                case "Tasks":
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID, DueDate, Subject, Complete";
                                    // Tasks are split by completion, not by date. Incomplete tasks
                                    // migrate and completed ones go to the archive. The split
                                    // depends on configuration.HistoricAppointmentDateThreshold,
                                    // not on the historicAppointmentDateThreshold argument, so a
                                    // recursive call that passes null thresholds still splits
                                    // tasks when the configuration has a value.
                                    if (configuration.HistoricAppointmentDateThreshold != null)
                                    {
                                        string dateFilter = "[Complete] = 'False'"; //keep all incomplete items in the primary archive
                                        incrementalItems = sourceFolder.Items.Restrict(dateFilter);
                                        incrementalItems.Sort("DueDate");
                                        if (archiveTopFolder != null)
                                        {
                                            string archiveFilter = "[Complete] = 'True'";
                                            archivedItems = sourceFolder.Items.Restrict(archiveFilter);
                                        }
                                    }
                                    else sourceFolder.Items.MAPITable.Sort("DueDate");
                                    break;
                                case "Sent Items":
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";
                                    // Sent items use the same after, or on-or-before, split as
                                    // mail, but on LastModificationTime. Unlike mail, the
                                    // migrating subset is not sorted.
                                    if (historicMailDateThreshold != null)
                                    {
                                        //LastModificationTime might be better than ReceivedTime for Sent mail since mailbox DB shards can be copied with different server times. https://social.msdn.microsoft.com/Forums/en-US/26a630fa-8c4a-4169-9abe-ac2c0dfe33e7/how-to-use-lastmodificationtime-with-iteminspector?forum=mapi
                                        DateTime historicDate = historicMailDateThreshold.Value;
                                        string dateFilter = String.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", historicDate); //most recent mail
                                        incrementalItems = sourceFolder.Items.Restrict(dateFilter);
                                        if (archiveTopFolder != null)
                                        {
                                            string archiveFilter = String.Format("[LastModificationTime] <= '{0:yyyy'-'MM'-'dd}'", historicDate);
                                            archivedItems = sourceFolder.Items.Restrict(archiveFilter);
                                        }
                                    }
                                    else sourceFolder.Items.MAPITable.Sort("ReceivedTime");
                                    break;
                                // Deleted items use the same LastModificationTime split as sent
                                // items, and have the same ReceivedTime sort when there is no
                                // threshold.
                                case "Deleted Items":
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID, LastModificationTime";
                                    if (historicMailDateThreshold != null)
                                    {
                                        DateTime historicDate = historicMailDateThreshold.Value;
                                        string dateFilter = String.Format("[LastModificationTime] > '{0:yyyy'-'MM'-'dd}'", historicDate);
                                        incrementalItems = sourceFolder.Items.Restrict(dateFilter);
                                        if (archiveTopFolder != null)
                                        {
                                            string archiveFilter = String.Format("[LastModificationTime] <= '{0:yyyy'-'MM'-'dd}'", historicDate);
                                            archivedItems = sourceFolder.Items.Restrict(archiveFilter);
                                        }
                                    }
                                    else sourceFolder.Items.MAPITable.Sort("ReceivedTime");
                                    break;
                                case "Notes": //there seems to be a bug in Redemption where you get a CDO or MAPI error when attempting to restrict a Notes folder by LastModificationTime
                                case "Contacts":
                                default:
                                    // Notes, contacts and any type not named above get no filter.
                                    // Every item is a candidate, and nothing is set aside for the
                                    // archive at this stage.
                                    sourceFolder.Items.MAPITable.Columns = "To, Body, EntryID";
                                    break;
                            }

                            // The candidates are put into a list so the duplicate checks can scan
                            // them and the skipped-duplicate counts can use their total.
                            List<RDOMail> sourceItems = new List<RDOMail>();
                            if (incrementalItems != null)
                            {
                                foreach (RDOMail item in incrementalItems)
                                {
                                    sourceItems.Add(item);
                                }
                            }
                            else
                            {
                                // Used when no filter was applied, or when the type has none, so
                                // the full folder is enumerated.
                                foreach (RDOMail item in sourceFolder.Items)
                                {
                                    sourceItems.Add(item);
                                }
                            }

                            //find items in the Source sourceFolder that aren't in the destination sourceFolder
                            int destItemCount = destFolder.Items.Count;
                            List<string> archiveEntryIds = new List<string>();

                            // Duplicate detection. Each type branch first saves a snapshot of the
                            // destination folder's items as small info objects. It then compares
                            // every source item with the snapshot by a linear scan, so the cost
                            // grows with the source count times the destination count. EntryIDs of
                            // items with no match are queued in newItemEntryIds for copying.
                            if (sourceItems.Count > 0)
                            {
                                List<string> newItemEntryIds = new List<string>();
                                // The count shown is the number of candidates before duplicates
                                // are removed, so the message says "potentially".
                                UpdateProgress(String.Format(Resources.UpdateProgress_0_1_items_tofrom_sourceFolder_2_potentially, verbForUIProgress, sourceItems.Count, destFoldersName),
                                       completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                switch (sourceFolderType)
                                {
                                    case "Calendar":
                                        List<AppointmentInfo> targetAppointmentItems = new List<AppointmentInfo>();
                                        try
                                        {
                                            // A failure while reading destination items is
                                            // swallowed and leaves a partial snapshot. Source
                                            // items that would have matched the unread ones are
                                            // then treated as new and copied.
                                            foreach (dynamic item in destFolder.Items)
                                            {
                                                RDOAppointmentItem appointmentItem = item as RDOAppointmentItem;
                                                if (appointmentItem != null)
                                                {
                                                    targetAppointmentItems.Add(new AppointmentInfo()
                                                    {
                                                        Body = appointmentItem.Body,
                                                        EntryId = appointmentItem.EntryID,
                                                        Recipient = appointmentItem.To,
                                                        Start = appointmentItem.Start,
                                                        End = appointmentItem.End,
                                                        Subject = appointmentItem.Subject,
                                                    });
                                                }
                                            }
                                        }
                                        catch (Exception) { }

                                        // The logged count is the number of appointments in the
                                        // snapshot. Non-appointment items in the destination are
                                        // left out of it.
                                        ClientAppLogging.Log(String.Format("There are {0} Appointment items in destination folder: {1}", targetAppointmentItems.Count, destFoldersName), TraceEventType.Verbose);

                                        foreach (RDOMail sourceItem in sourceItems)
                                        {
                                            //dupe existence check
                                            bool itemAlreadyExists = false;
                                            try
                                            {
                                                RDOAppointmentItem sourceAppointment = sourceItem as RDOAppointmentItem;
                                                if (sourceAppointment != null)
                                                {
                                                    foreach (AppointmentInfo targetItem in targetAppointmentItems)
                                                    {
                                                        // An appointment counts as already present only when
                                                        // recipients, body, subject, start and end all
                                                        // match. Source items that are not appointments skip
                                                        // the scan and are always queued.
                                                        if (targetItem.Recipient == sourceAppointment.To &&
                                                            targetItem.Body == sourceAppointment.Body &&
                                                            targetItem.Subject == sourceAppointment.Subject &&
                                                            targetItem.Start == sourceAppointment.Start &&
                                                            targetItem.End == sourceAppointment.End)
                                                        {
                                                            itemAlreadyExists = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception) { } //several Redemption dupe check algos (like ItemInspector) throw exception if a copied Item is not immediately accessible - we'll attempt them again later
                                            // If the comparison threw, itemAlreadyExists is still
                                            // false, so the item is queued and copied.
                                            if (!itemAlreadyExists)
                                            {
                                                newItemEntryIds.Add(sourceItem.EntryID);
                                            }
                                        }

                                        break;
                                    case "Tasks":
                                        // The task snapshot keeps only RDOTaskItem entries, with
                                        // the fields the comparison below reads.
                                        List<TaskInfo> targetTaskItems = new List<TaskInfo>();
                                        try
                                        {
                                            foreach (dynamic item in destFolder.Items)
                                            {
                                                RDOTaskItem taskItem = item as RDOTaskItem;
                                                if (taskItem != null)
                                                {
                                                    targetTaskItems.Add(new TaskInfo()
                                                    {
                                                        Body = taskItem.Body,
                                                        EntryId = taskItem.EntryID,
                                                        Recipient = taskItem.To,
                                                        DueDate = taskItem.DueDate,
                                                        Subject = taskItem.Subject,
                                                    });
                                                }
                                            }
                                        }
                                        catch (Exception) { }

                                        ClientAppLogging.Log(String.Format("There are {0} Task items in destination folder: {1}", targetTaskItems.Count, destFoldersName), TraceEventType.Verbose);

                                        foreach (RDOMail sourceItem in sourceItems)
                                        {
                                            //dupe existence check
                                            bool itemAlreadyExists = false;
                                            try
                                            {
                                                RDOTaskItem sourceTask = sourceItem as RDOTaskItem;
                                                if (sourceTask != null)
                                                {
                                                    foreach (TaskInfo targetItem in targetTaskItems)
                                                    {
                                                        // Tasks match on recipients, body, subject and due
                                                        // date. A source item that is not a task is always
                                                        // queued.
                                                        if (targetItem.Recipient == sourceTask.To &&
                                                            targetItem.Body == sourceTask.Body &&
                                                            targetItem.Subject == sourceTask.Subject &&
                                                            targetItem.DueDate == sourceTask.DueDate)
                                                        {
                                                            itemAlreadyExists = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                            if (!itemAlreadyExists)
                                            {
                                                newItemEntryIds.Add(sourceItem.EntryID);
                                            }
                                        }

                                        break;
                                    case "Notes":
                                        // The note snapshot has no date field. Notes are compared
                                        // on text alone.
                                        List<NoteInfo> targetNoteItems = new List<NoteInfo>();
                                        try
                                        {
                                            foreach (dynamic item in destFolder.Items)
                                            {
                                                RDONoteItem noteItem = item as RDONoteItem;
                                                if (noteItem != null)
                                                {
                                                    targetNoteItems.Add(new NoteInfo()
                                                    {
                                                        Body = noteItem.Body,
                                                        EntryId = noteItem.EntryID,
                                                        Recipient = noteItem.To,
                                                        Subject = noteItem.Subject
                                                    });
                                                }
                                            }
                                        }
                                        catch (Exception) { }

                                        ClientAppLogging.Log(String.Format("There are {0} Note items in destination folder: {1}", targetNoteItems.Count, destFoldersName), TraceEventType.Verbose);

                                        foreach (RDOMail sourceItem in sourceItems)
                                        {
                                            //dupe existence check
                                            bool itemAlreadyExists = false;
                                            try
                                            {
                                                RDONoteItem sourceNote = sourceItem as RDONoteItem;
                                                if (sourceNote != null)
                                                {
                                                    foreach (NoteInfo targetItem in targetNoteItems)
                                                    {
                                                        // Notes match on recipients, body and subject only,
                                                        // so two notes with the same text count as one.
                                                        if (targetItem.Recipient == sourceNote.To &&
                                                            targetItem.Body == sourceNote.Body &&
                                                            targetItem.Subject == sourceNote.Subject)
                                                        {
                                                            itemAlreadyExists = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception) { }
                                            if (!itemAlreadyExists)
                                            {
                                                newItemEntryIds.Add(sourceItem.EntryID);
                                            }
                                        }
                                        break;
                                    case "Contacts":
                                        // The contact snapshot also stores FullName, but the
                                        // comparison below never reads it.
                                        List<ContactInfo> targetContactItems = new List<ContactInfo>();
                                        try
                                        {
                                            foreach (dynamic item in destFolder.Items)
                                            {
                                                RDOContactItem contactItem = item as RDOContactItem;
                                                if (contactItem != null)
                                                {
                                                    targetContactItems.Add(new ContactInfo()
                                                    {
                                                        Body = contactItem.Body,
                                                        EntryId = contactItem.EntryID,
                                                        Recipient = contactItem.To,
                                                        Address = contactItem.BusinessAddress,
                                                        FullName = contactItem.FullName,
                                                        FirstName = contactItem.FirstName,
                                                        LastName = contactItem.LastName,
                                                        CompanyName = contactItem.CompanyName,
                                                        PhoneNumber = contactItem.PrimaryTelephoneNumber
                                                    });
                                                }
                                            }
                                        }
                                        catch (Exception) { }

                                        ClientAppLogging.Log(String.Format("There are {0} Contact items in destination folder: {1}", targetContactItems.Count, destFoldersName), TraceEventType.Verbose);

                                        foreach (RDOMail sourceItem in sourceItems)
                                        {
                                            //dupe existence check
                                            bool itemAlreadyExists = false;
                                            try
                                            {
                                                RDOContactItem sourceContact = sourceItem as RDOContactItem;
                                                if (sourceContact != null)
                                                {
                                                    foreach (ContactInfo targetItem in targetContactItems)
                                                    {
                                                        // Contacts match on To, Body, business address,
                                                        // company, first name, last name and primary phone.
                                                        // All seven must be equal.
                                                        if (targetItem.Recipient == sourceContact.To &&
                                                            targetItem.Body == sourceContact.Body &&
                                                            targetItem.Address == sourceContact.BusinessAddress &&
                                                            targetItem.CompanyName == sourceContact.CompanyName &&
                                                            targetItem.FirstName == sourceContact.FirstName &&
                                                            targetItem.LastName == sourceContact.LastName &&
                                                            targetItem.PhoneNumber == sourceContact.PrimaryTelephoneNumber)
                                                        {
                                                            itemAlreadyExists = true;
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                            catch (Exception itemCopyExc)
                                            {
                                                // Unlike the appointment, task and note branches, a
                                                // failure in the contact comparison is logged,
                                                // recorded and counted as a failed item, and it
                                                // marks the folder as not fully successful. The item
                                                // is still queued, because itemAlreadyExists stays
                                                // false.
                                                string message = string.Format("Error copying item but continuing with remaining items in sourceFolder {0}.", sourceFolderName);
                                                ClientAppLogging.Log(message, itemCopyExc, TraceEventType.Error, 2000420);
                                                statistics.RecordError(itemCopyExc.Message, message);

                                                statistics.MR.NEW_NumItemsFail += 1;
                                                outOfNamespace = true;
                                            }
                                            if (!itemAlreadyExists)
                                            {
                                                newItemEntryIds.Add(sourceItem.EntryID);
                                            }
                                        }
                                        break;
                                    case "Sent Items":
                                    case "Deleted Items":
                                    case "Mail":
                                    default:
                                        // Mail, sent, deleted and any other type share this
                                        // branch. A match needs only identical recipients and
                                        // body.
                                        List<EmailInfo> targetEmailItems = new List<EmailInfo>();
                                        try
                                        {
                                            foreach (RDOMail item in destFolder.Items)
                                            {
                                                targetEmailItems.Add(new EmailInfo()
                                                {
                                                    Body = item.Body,
                                                    EntryId = item.EntryID,
                                                    Recipient = item.To
                                                });
                                            }
                                        }
                                        catch (Exception) { } //this is the 'negligable source of failed dupe checks' though the dupe check is more effective at matching Exchange's existing dupe check handling than anything else tried

                                        // The snapshot is taken once per pass, so a source item is
                                        // compared only with what the destination held before this
                                        // pass, not with items copied during it.
                                        ClientAppLogging.Log(String.Format("There are {0} Email items in destination folder: {1} prior to this pass", targetEmailItems.Count, destFoldersName), TraceEventType.Verbose);

                                        foreach (RDOMail sourceItem in sourceItems)
                                        {
                                            //dupe existence check
                                            bool itemAlreadyExists = false;
                                            try
                                            {
                                                foreach (EmailInfo targetItem in targetEmailItems)
                                                {
                                                    if (targetItem.Recipient == sourceItem.To &&
                                                        targetItem.Body == sourceItem.Body)
                                                    {
                                                        itemAlreadyExists = true;
                                                        break;
                                                    }
                                                }
                                            }
                                            catch (Exception itemCopyExc)
                                            {
                                                // A failed comparison here is counted and recorded
                                                // as in the contact branch. The item then goes
                                                // through the byte-budget test like any unmatched
                                                // item.
                                                string message = string.Format("Error copying item but continuing with remaining items in sourceFolder {0}.", sourceFolderName);
                                                ClientAppLogging.Log(message, itemCopyExc, TraceEventType.Error, 2000423);
                                                statistics.RecordError(itemCopyExc.Message, message);

                                                statistics.MR.NEW_NumItemsFail += 1;
                                                outOfNamespace = true;
                                            }
                                            if (!itemAlreadyExists)
                                            {
                                                // Byte budget for unmatched mail. Example: a budget
                                                // of 5000 and items of 3000, 2500 and 1000 bytes.
                                                // The first item is queued and the budget drops to
                                                // 2000. The second is not smaller than 2000, so the
                                                // budget is set to 0, the limit is logged once and
                                                // the item goes to archiveEntryIds. The third also
                                                // goes to the archive because the budget is now 0.
                                                if (remainingBytesOfMailToMigrateInFolder == noLimitToMailBytes)
                                                {
                                                    newItemEntryIds.Add(sourceItem.EntryID);
                                                }
                                                else if (remainingBytesOfMailToMigrateInFolder > 0 && remainingBytesOfMailToMigrateInFolder > sourceItem.Size)
                                                {
                                                    remainingBytesOfMailToMigrateInFolder -= sourceItem.Size;
                                                    newItemEntryIds.Add(sourceItem.EntryID);
                                                }
                                                else
                                                {
                                                    // The message is logged only on the change from a
                                                    // positive budget to 0. Later items find 0 and are
                                                    // added to the archive list without logging.
                                                    if (remainingBytesOfMailToMigrateInFolder != 0)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Reached size limit while migrating sourceFolder {0} after {1} items. Will archive rest of folder.", sourceFolderName, newItemEntryIds.Count), TraceEventType.Verbose);
                                                        remainingBytesOfMailToMigrateInFolder = 0;
                                                    }
                                                    archiveEntryIds.Add(sourceItem.EntryID);//prefer to actually archive since we didn't just run out of space
                                                }
                                            }
                                        }
                                        break;
                                }//end switch sourceFolderType

                                // Copies the queued items in chunks of chunkSize EntryIDs through
                                // CopyMultiple. Example: 250 queued items give chunks of 100, 100
                                // and 50. After the first chunk, copied equals 100 and items
                                // remain, so the trace gets "Added first 100 items". The final
                                // line reports 250.
                                if (newItemEntryIds.Count > 0)
                                {
                                    ClientAppLogging.Log(String.Format("{0} {1} items in {2} to {3}/{4}.", verbForLog, newItemEntryIds.Count, sourceFolderName, destTopFolder.Name, destFoldersName), TraceEventType.Verbose);
                                    int chunkSize = 100; //this can be set into a parameter if we find a better size
                                    int total = newItemEntryIds.Count;
                                    int copied = 0;
                                    while (newItemEntryIds.Count > 0)
                                    {
                                        // Take is lazy, so the chunk is counted and turned into an
                                        // array before RemoveRange drops the same leading entries
                                        // from the list.
                                        var chunk = newItemEntryIds.Take(chunkSize);
                                        int nbrInChunk = chunk.Count();
                                        UpdateProgress(String.Format(Resources.UpdateProgress_0_next_1_of_2_items_from_3_starting_at_4, verbForUIProgress, nbrInChunk, total,
                                            destFoldersName, copied), completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                        // Each chunk is copied from the source folder's items into
                                        // destFolder by EntryID. The source items stay where they
                                        // are.
                                        sourceFolder.Items.CopyMultiple(chunk.ToArray(), destFolder);
                                        copied += nbrInChunk;
                                        newItemEntryIds.RemoveRange(0, Math.Min(newItemEntryIds.Count, nbrInChunk));

                                        //avoid spamming the log - log only the first chunk per folder
                                        if (copied == chunkSize)
                                        {
                                            // copied equals chunkSize only after the first full
                                            // chunk. A folder with 100 items or fewer writes just
                                            // the final total line.
                                            if (newItemEntryIds.Count > 0) //only report a set of items copied when there are more left to copy
                                                sbCumulativeTrace.AppendLine(string.Format("{0}: Added first {1} items", destFoldersName, nbrInChunk));
                                        }

                                        statistics.MR.NEW_NumItemsSuccess += nbrInChunk;
                                        // Sent Items, Deleted Items and any other type fall to the
                                        // default case and are counted as messages.
                                        switch (sourceFolderType)
                                        {
                                            case "Calendar":
                                                statistics.NumberOfAppointmentsCreated += nbrInChunk;
                                                break;
                                            case "Contacts":
                                                statistics.NumberOfContactsCreated += nbrInChunk;
                                                break;
                                            case "Tasks":
                                                statistics.NumberOfTasksCreated += nbrInChunk;
                                                break;
                                            case "Notes":
                                                statistics.NumberOfNotesCreated += nbrInChunk;
                                                break;
                                            case "Mail":
                                            default:
                                                statistics.NumberOfMessagesCreated += nbrInChunk;
                                                break;
                                        }

                                        // An intermediate update with statistics.MR is sent after
                                        // every chunk, so the counts move forward while a large
                                        // folder is still copying.
                                        ClientOperations.SendMigrationUpdate(new MigrationUpdate("Intermediate Migration Update - Partial", migrationUpdateMarkEnum.None, statistics.MR));
                                    }
                                    sbCumulativeTrace.AppendLine(string.Format("{0}: Added {1} items", destFoldersName, copied));

                                    // Every candidate that was not copied counts as a skipped
                                    // duplicate. Example: 120 candidates and 100 copied add 20.
                                    // Mail sent to the archive by the byte budget is part of that
                                    // difference.
                                    switch (sourceFolderType)
                                    {
                                        case "Calendar":
                                            statistics.NumberOfDuplicateAppointmentsSkipped += sourceItems.Count - copied;
                                            break;
                                        case "Contacts":
                                            statistics.NumberOfDuplicateContactsSkipped += sourceItems.Count - copied;
                                            break;
                                        case "Tasks":
                                            statistics.NumberOfDuplicateTasksSkipped += sourceItems.Count - copied;
                                            break;
                                        case "Notes":
                                            statistics.NumberOfDuplicateNotesSkipped += sourceItems.Count - copied;
                                            break;
                                        case "Mail":
                                        default:
                                            statistics.NumberOfDuplicateMessagesSkipped += sourceItems.Count - copied;
                                            break;
                                    }

                                    UpdateProgress(String.Format(Resources.UpdateProgress_Completed_0_1_items_from_2, verbForUIProgress, copied, destFoldersName),
                                        completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                }
                                else
                                {
                                    sbCumulativeTrace.AppendLine(string.Format("{0}: No items to copy", sourceFolderName));
                                    ClientAppLogging.Log(String.Format("No new items to copy from {0} to {1} in {2}.", sourceFolderName, destFoldersName, destTopFolder.Name), TraceEventType.Verbose);

                                    // With nothing new to copy, the whole candidate list counts as
                                    // skipped duplicates of its type.
                                    switch (sourceFolderType)
                                    {
                                        case "Calendar":
                                            statistics.NumberOfDuplicateAppointmentsSkipped += sourceItems.Count;
                                            break;
                                        case "Contacts":
                                            statistics.NumberOfDuplicateContactsSkipped += sourceItems.Count;
                                            break;
                                        case "Tasks":
                                            statistics.NumberOfDuplicateTasksSkipped += sourceItems.Count;
                                            break;
                                        case "Notes":
                                            statistics.NumberOfDuplicateNotesSkipped += sourceItems.Count;
                                            break;
                                        case "Mail":
                                        default:
                                            statistics.NumberOfDuplicateMessagesSkipped += sourceItems.Count;
                                            break;
                                    }
                                }//end if folder has any items to save
                                nCopied = newItemEntryIds.Count;
                            }
                            else
                            {
                                // An empty candidate list changes no counter. Archiving and
                                // recursion below still run.
                                ClientAppLogging.Log(string.Format("No individual items to migrate in sourceFolder {0}.", sourceFolderName), TraceEventType.Verbose);
                            }

                            //archive entry Ids that are older than the migration threshold retrieved while evaluating entryIds that need migration
                            if (archivedItems != null && archivedItems.Count > 0)
                            {
                                foreach (RDOMail item in archivedItems)
                                {
                                    archiveEntryIds.Add(item.EntryID);
                                }
                            }
                            // With no archive folder, the archive list is dropped. Budget-diverted
                            // mail is then neither migrated nor archived.
                            if ((archiveEntryIds.Count > 0) && (archiveTopFolder != null))
                            {
                                try
                                {
                                    RDOFolders existingArchives = archiveTopFolder.Folders;
                                    // The archive copy goes into a child of archiveTopFolder with
                                    // the destination name. It is reused if it exists and created
                                    // if not.
                                    RDOFolder archSubFolder = FindFolder(existingArchives, destFoldersName);
                                    if (archSubFolder == null)
                                    {
                                        archSubFolder = existingArchives.Add(destFoldersName, Type.Missing);
                                    }

                                    if (archSubFolder == null)
                                    {
                                        ClientAppLogging.Log(string.Format("Archive folder: {0} could not be created.", destFoldersName), TraceEventType.Error, 2000410);
                                        // When creation returns null, archSubFolder falls back to
                                        // archiveTopFolder. The items are copied only in the else
                                        // branch, where a subfolder exists.
                                        archSubFolder = archiveTopFolder;
                                    }
                                    else
                                    {
                                        ClientAppLogging.Log(String.Format("Archiving {0} items in {1} to {2}/{3}.", archiveEntryIds.Count, sourceFolderName, archiveTopFolder.Name, archSubFolder.Name), TraceEventType.Verbose);
                                        sbCumulativeTrace.AppendLine(string.Format("{0}: Archived {1} items", sourceFolderName, archiveEntryIds.Count));
                                        UpdateProgress(String.Format(Resources.UpdateProgress_Archiving_0_older_from_1, archiveEntryIds.Count, sourceFolderName),
                                            completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                                        sourceFolder.Items.CopyMultiple(archiveEntryIds.ToArray(), archSubFolder);
                                    }
                                }
                                catch (Exception archItemExc)
                                {
                                    // An archiving failure is only logged. It does not count as a
                                    // failed folder and does not stop the recursion below.
                                    ClientAppLogging.Log(string.Format("Exception archiving {0} older items in {1} to {2}/{3}.", archiveEntryIds.Count, sourceFolderName, archiveTopFolder.Name, destFoldersName),
                                        archItemExc, TraceEventType.Error, 2000485);
                                }
                            }

                            //recurse into child folders?
                            bool continueToNextLevel = true;
                            // Decides whether child folders migrate or go to the archive. Only
                            // mail folders under a byte budget are restricted. A level-0 inbox or
                            // sent folder keeps migrating its children only while the remaining
                            // budget is larger than their total size. Any other budgeted mail
                            // folder archives its children.
                            if ((remainingBytesOfMailToMigrateInFolder != noLimitToMailBytes) && (sourceFolderType == "Mail"))
                            {
                                if ((level == 0) &&
                                    ((sourceFolderName.Equals("INBOX", StringComparison.InvariantCultureIgnoreCase)) || //for now, only level 0 can have historic restraints, don't worry about looping back
                                    (sourceFolderName.Equals(Resources.FolderName_Inbox, StringComparison.InvariantCultureIgnoreCase)) ||
                                    (sourceFolderName.Equals(Resources.FolderName_SentItems, StringComparison.InvariantCultureIgnoreCase)) ||
                                    (sourceFolderType == "Sent Items")))
                                {
                                    // Example: with 2000 bytes left and subfolders totaling 1500,
                                    // the children migrate. With subfolders of 2000 or more, they
                                    // are archived. A budget already at 0 archives them without
                                    // measuring.
                                    if (remainingBytesOfMailToMigrateInFolder <= 0)
                                    {
                                        //knowing we've reached the size limit but dont know how many items we've already put in the folder - punt and archive.  Account in reporting without in-archive count access
                                        continueToNextLevel = false;
                                        ClientAppLogging.Log(String.Format("Will archive subfolders of {0} because size limit reached", sourceFolderName), TraceEventType.Verbose);
                                    }
                                    else
                                    { //determine how many bytes this folder tree is going to have in the archive and check before migrating
                                        double folderBytes = CalculateSubFoldersSize(sourceFolder);
                                        if (remainingBytesOfMailToMigrateInFolder <= folderBytes)
                                        {
                                            continueToNextLevel = false;
                                            ClientAppLogging.Log(String.Format("Will archive subfolders of {0} because size {1} exceeds remaining limit {2}", sourceFolderName, folderBytes, remainingBytesOfMailToMigrateInFolder), TraceEventType.Verbose);
                                        }
                                        else
                                        {
                                            ClientAppLogging.Log(String.Format("Will migrate subfolders of {0} because size {1} is less than remaining limit {2}", sourceFolderName, folderBytes, remainingBytesOfMailToMigrateInFolder), TraceEventType.Verbose);
                                        }
                                    }
                                }
                                else
                                {
                                    // The Warning level marks this case apart from the planned
                                    // size-limit cases, which log at Verbose.
                                    ClientAppLogging.Log(String.Format("Unexpected event. Will archive subfolders of {0} of type {1} at level {2}", sourceFolderName, sourceFolderType, level), TraceEventType.Warning);
                                    continueToNextLevel = false; //Consider unexpected to mean ineligible for migrating - have to archive
                                }
                            }

                            // A folder with no subfolders needs neither recursion nor archiving,
                            // so both branches below are skipped.
                            if (sourceFolder.Folders.Count > 0)
                            {
                                if (continueToNextLevel)
                                {
                                    UpdateProgress(String.Format(Resources.UpdateProgress_0_1_folders_tofrom_2, verbForUIProgress, sourceFolder.Folders.Count, sourceFolderName),
                                        completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                    try
                                    {
                                        //destination archive of the child folder should be a peer or child of the parent source folder
                                        RDOFolder enclosingArchiveFolder = null;
                                        // The child recursion's archive is this folder's namesake
                                        // under archiveTopFolder. It is created if missing and
                                        // replaced by archiveTopFolder itself if creation fails.
                                        // When there is no archive tree, the recursion gets null
                                        // and copies everything.
                                        if (archiveTopFolder != null)
                                        {
                                            enclosingArchiveFolder = FindFolder(archiveTopFolder.Folders, destFoldersName); //same name for same parent is better
                                            if (enclosingArchiveFolder == null)
                                            {
                                                try
                                                {
                                                    enclosingArchiveFolder = archiveTopFolder.Folders.Add(destFoldersName, Type.Missing);
                                                }
                                                catch (Exception existsExc)
                                                {
                                                    ClientAppLogging.Log(string.Format("Exception creating provisional archive sourceFolder: {0} in {1}.", destFoldersName, archiveTopFolder.Name), existsExc, TraceEventType.Error, 2000414);
                                                }
                                                if (enclosingArchiveFolder == null)
                                                {
                                                    ClientAppLogging.Log(string.Format("New provisional archive sourceFolder: {0} was not created in {1}.", destFoldersName, archiveTopFolder.Name),
                                                        TraceEventType.Warning);
                                                    enclosingArchiveFolder = archiveTopFolder; //can't find exact matching peer folder in archive to put child folder, put it in the root
                                                }
                                                //Then migration should be able to survive new folder creation exceptions - unlike archive failures because next steps are migrating child folders
                                                //or migrating items to empty folders
                                            }
                                        }
                                        // The recursion gets this folder's slot of the progress
                                        // range, destFolder as its top, and noLimitToMailBytes by
                                        // reference instead of the current budget. Children are
                                        // therefore copied with no byte cap.
                                        MigrateFolders(configuration, sourceFolder, destFolder, enclosingArchiveFolder, completionRangeStart + folderNum * childOutOf1,
                                            completionRangeStart + (folderNum + 1) * childOutOf1, taskNumber, verbForUIProgress, verbForLog, statistics, ref sbCumulativeTrace,
                                            historicMailDateThreshold, historicAppointmentDateThreshold, ref noLimitToMailBytes, level + 1); // recursion occurs here

                                    }
                                    catch (Exception exSubFolder)
                                    {
                                        // Errors whose text names STG_E_MEDIUMFULL,
                                        // MAPI_E_NOT_ENOUGH_MEMORY or MAPI_E_NOT_ENOUGH_DISK are
                                        // rethrown so the migration stops. The rethrow is caught
                                        // again by the folder-level handler below, which records
                                        // it and throws again. Other child failures count this
                                        // folder as failed and the loop goes on.
                                        string exceptionMessage = exSubFolder.ToString();
                                        if (exceptionMessage.Contains("STG_E_MEDIUMFULL") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                        {
                                            ClientAppLogging.Log(String.Format("Fatal exception in migration of folders in '{0}'. Folder migration will be aborted.", sourceFolderName),
                                                exSubFolder, TraceEventType.Error, 2000431);
                                            throw exSubFolder;
                                        }
                                        else
                                        {
                                            statistics.MR.NEW_NumFoldersFail += 1;
                                            ClientAppLogging.Log(String.Format("Exception in migration of folders in {0}, continuing with other folders.", sourceFolderName),
                                                exSubFolder, TraceEventType.Error, 2000430);
                                            outOfNamespace = true;
                                        }
                                    }
                                }
                                else
                                {
                                    // Archives the children as a whole tree. The recursion gets
                                    // the archive namesake as its destination, a null archive
                                    // folder and null thresholds. Inside it, folders take the copy
                                    // route with no mail or appointment date split.
                                    if (archiveTopFolder != null)
                                    {
                                        UpdateProgress(String.Format(Resources.UpdateProgress_Archiving_0_folders_tofrom_1, sourceFolder.Folders.Count, archiveTopFolder.Name),
                                            completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);

                                        //Recursively archive subfolders
                                        {
                                            try
                                            {
                                                //destination archive of the child folder should be a peer or child of the parent source folder
                                                RDOFolder enclosingArchiveFolder = null;
                                                enclosingArchiveFolder = FindFolder(archiveTopFolder.Folders, destFoldersName); //same name for same parent is better
                                                if (enclosingArchiveFolder == null)
                                                {
                                                    try
                                                    {
                                                        enclosingArchiveFolder = archiveTopFolder.Folders.Add(destFoldersName, Type.Missing);
                                                        ClientAppLogging.Log(String.Format("Archive folder: {0} was created in {1}.", destFoldersName, archiveTopFolder.Name), TraceEventType.Verbose);
                                                    }
                                                    catch (Exception createExc)
                                                    {
                                                        ClientAppLogging.Log(string.Format("Exception creating an archive folder: {0} in {1}.", destFoldersName, archiveTopFolder.Name),
                                                            createExc, TraceEventType.Error, 2000415);
                                                    }
                                                    if (enclosingArchiveFolder == null)
                                                    {
                                                        ClientAppLogging.Log(String.Format("Archive folder: '{0}' was not created in {1}.", destFoldersName, archiveTopFolder.Name),
                                                            TraceEventType.Warning);
                                                        // Falling back to the archive root keeps the
                                                        // children's content, but it lands one level higher
                                                        // than its source place.
                                                        enclosingArchiveFolder = archiveTopFolder; //can't create a new folder in the archive with settings available, (e.g. path or perms)
                                                        //put it in the root of the archive and hope admin gets the message
                                                    }
                                                }
                                                // estDate is null for both thresholds, which turns
                                                // off the mail and appointment date filters in the
                                                // recursive call.
                                                DateTime? estDate = null;
                                                MigrateFolders(configuration, sourceFolder, enclosingArchiveFolder, null, completionRangeStart + (folderNum) * childOutOf1,
                                                    completionRangeStart + (folderNum + 1) * childOutOf1, taskNumber, Resources.UpdateProgress_Verb_Archiving,
                                                    "Archiving", statistics, ref sbCumulativeTrace, estDate, estDate, ref noLimitToMailBytes, level + 1); // recursion call

                                            }
                                            catch (Exception exSubFolder)
                                            {
                                                string exceptionMessage = exSubFolder.ToString();
                                                if (exceptionMessage.Contains("STG_E_MEDIUMFULL") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                                {
                                                    ClientAppLogging.Log(String.Format("Fatal exception in archiving subfolders of '{0}'. Folder migration will be aborted.", sourceFolderName),
                                                        exSubFolder, TraceEventType.Error, 2000431);
                                                    throw exSubFolder;
                                                }
                                                else
                                                {
                                                    // A non-fatal failure while archiving subfolders is
                                                    // only logged. Unlike the migrate branch, it does
                                                    // not mark this folder as failed.
                                                    ClientAppLogging.Log(String.Format("Exception in archiving subfolders of {0}", sourceFolderName), exSubFolder, TraceEventType.Error, 2000430);
                                                }
                                            }
                                        }
                                    } //archiveTopFolder isn't null
                                    else
                                    {
                                        // With no archive tree, the children of a folder that may
                                        // not migrate are left uncopied. The failure is recorded
                                        // so it shows in the report.
                                        string message = string.Format("Failed to archive subfolders of {0} because archiveTopFolder is null.", sourceFolderName);
                                        ClientAppLogging.Log(message, TraceEventType.Warning);
                                        statistics.RecordError(message, message);
                                    }
                                }
                            } //else no child folders - nothing to archive or migrate
                        } //validated destFolder isn't null

                        // The folder counts as a success only if no step above set outOfNamespace.
                        // Failed folder creation, contact or mail comparison errors, and child
                        // recursion errors all set it.
                        if (!outOfNamespace)
                        {
                            statistics.MR.NEW_NumFoldersSuccess += 1;
                        }
                    } //handled folders
                    catch (Exception e)
                    {
                        // Folder-level handler. Any failure in this folder's processing that is
                        // not caught earlier is recorded, traced and counted as a failed folder.
                        // Resource-exhaustion errors are rethrown to stop the run. Anything else
                        // lets the loop go on to the next folder.
                        statistics.RecordError(e.Message, string.Format("Exception while {0} sourceFolder {1}.", verbForLog, sourceFolderName));
                        sbCumulativeTrace.AppendLine(string.Format("{0}: Exception while {1}", sourceFolderName, verbForLog));
                        statistics.MR.NEW_NumFoldersFail += 1;
                        string exceptionMessage = e.ToString();
                        if (exceptionMessage.Contains("STG_E_MEDIUMFULL") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                        {
                            string message = string.Format("Fatal exception in Folder '{0}'. Folder migration will be aborted.", sourceFolderName);
                            ClientAppLogging.Log(message, e, TraceEventType.Error, 2000431);
                            statistics.RecordError("Aborting migration due to disk full", message);
                            throw e;
                        }
                        else
                        {
                            ClientAppLogging.Log(String.Format("Error in Folder '{0}'.", sourceFolderName), e, TraceEventType.Error, 2000431);
                        }
                    }
                }
                else
                { //porting the entire content of unmigrated folders in archive mode.  When a path has been accessed earlier, this might have already migrated
                  //Archive reports might under-count items here - since moving values aren't being tracked.  Also, we're not actually moving the original contents - e.g. Sent Items - just copying them allowing some duplication
                    ClientAppLogging.Log(String.Format("Archiving sourceFolder {0} and its subfolders; type {1} at level {2}.", sourceFolderName, sourceFolderType, level), TraceEventType.Verbose);
                    // Wholesale archive route. It is reached when an archive exists, a byte cap
                    // applies, and the folder is neither an exempt type nor a level-0 inbox or
                    // sent folder. All items are copied to the archive namesake, or to the archive
                    // root if the namesake cannot be created. There is no duplicate check, and the
                    // source items stay in place.
                    RDOItems sourceItems = sourceFolder.Items;
                    try
                    {
                        // Only archiveTopFolder's children are searched. destTopFolder gets
                        // nothing from this folder on this route.
                        RDOFolder destSubFolder = FindFolder(archiveTopFolder.Folders, destFoldersName);
                        if (destSubFolder == null)
                        {
                            try
                            {
                                destSubFolder = archiveTopFolder.Folders.Add(destFoldersName, Type.Missing);
                            }
                            catch (Exception exc)
                            {
                                string message = string.Format("Exception creating archive sourceFolder: {0} in {1}.", destFoldersName, archiveTopFolder.Name);
                                ClientAppLogging.Log(message, exc, TraceEventType.Error, 2000431);
                                statistics.RecordError(exc.Message, message);
                            }
                            if (destSubFolder == null)
                            {
                                ClientAppLogging.Log(String.Format("New archive sourceFolder: {0} was not created in {1}.", destFoldersName, archiveTopFolder.Name),
                                    TraceEventType.Warning);
                                // If the namesake cannot be created, items and subfolders go
                                // straight into the archive root.
                                destSubFolder = archiveTopFolder; //we didn't create a new folder, put it in the root
                            }
                        }

                        // EntryIDs are collected first because CopyMultiple takes an array of
                        // them. A folder with no items only logs.
                        if (sourceItems.Count > 0)
                        {
                            List<string> entryIds = new List<string>();
                            foreach (RDOMail item in sourceItems)
                            {
                                entryIds.Add(item.EntryID);
                            }
                            ClientAppLogging.Log(String.Format("Archiving all {0} items in {1} to {2}/{3}.", entryIds.Count, sourceFolderName, destTopFolder.Name, archiveTopFolder.Name), TraceEventType.Verbose);
                            sbCumulativeTrace.AppendLine(string.Format("{0}: Archived all {1} items", sourceFolderName, entryIds.Count));
                            UpdateProgress(String.Format(Resources.UpdateProgress_Archiving_all_0_items_from_1, entryIds.Count, sourceFolderName),
                                completionRangeStart + folderNum * childOutOf1, taskNumber, TOTAL_NUMBER_OF_MIGRATION_TASKS, false, false);
                            sourceItems.CopyMultiple(entryIds.ToArray(), destSubFolder);
                        }
                        else ClientAppLogging.Log(String.Format("No items in {0} to archive.", sourceFolderName), TraceEventType.Verbose);

                        if (sourceFolder.Folders.Count > 0)
                        {
                            ClientAppLogging.Log(string.Format("Archive the {0} subfolders of {1}.", sourceFolder.Folders.Count, sourceFolderName), TraceEventType.Verbose);
                            try
                            {
                                // Subfolders follow, with the archive folder as their destination
                                // and a null archive folder. Unlike the estDate call above, the
                                // date thresholds are passed on unchanged, so the recursion still
                                // filters mail and appointments by date.
                                MigrateFolders(configuration, sourceFolder, destSubFolder, null, completionRangeStart + folderNum * childOutOf1,
                                    completionRangeStart + (folderNum + 1) * childOutOf1, taskNumber, Resources.UpdateProgress_Verb_Archiving,
                                    "Archiving", statistics, ref sbCumulativeTrace, historicMailDateThreshold, historicAppointmentDateThreshold, ref noLimitToMailBytes, level + 1); // recursion occurs here
                            }
                            catch (Exception exSubFolder)
                            {
                                string exceptionMessage = exSubFolder.ToString();
                                if (exceptionMessage.Contains("STG_E_MEDIUMFULL") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_MEMORY") || exceptionMessage.Contains("MAPI_E_NOT_ENOUGH_DISK"))
                                {
                                    string message = string.Format("Fatal exception in archival of folders in '{0}'. Folder migration will be aborted.", sourceFolderName);
                                    ClientAppLogging.Log(message, exSubFolder, TraceEventType.Error, 2000431);
                                    statistics.RecordError(exSubFolder.Message, message);
                                    // A resource-exhaustion error in the subfolder archive is
                                    // recorded here and rethrown. The outer catch below logs it
                                    // again but does not rethrow it.
                                    throw exSubFolder;
                                }
                                else
                                {
                                    string message = string.Format("Error in Archiving from Folder '{0}'.", sourceFolderName);
                                    ClientAppLogging.Log(message, exSubFolder, TraceEventType.Error, 2000431);
                                    statistics.RecordError(exSubFolder.Message, message);
                                }
                            }
                        }
                    }
                    catch (Exception exceptArchivingItems)
                    {
                        // Any failure that reaches here is only logged. It is not counted in the
                        // statistics, and the loop goes on.
                        ClientAppLogging.Log(string.Format("Exception archiving all {0} items in {1} to {2}/{3}.", sourceItems.Count, sourceFolderName, destTopFolder.Name, archiveTopFolder.Name),
                            exceptArchivingItems, TraceEventType.Error, 2000484);
                    }
                }
                // folderNum advances when a folder reaches the end of the loop body, which moves
                // the next folder's progress slot forward by childOutOf1. An update with the
                // current statistics follows.
                ++folderNum;
                ClientOperations.SendMigrationUpdate(new MigrationUpdate("Intermediate Migration Update - Post Top Folder", migrationUpdateMarkEnum.None, statistics.MR));
            }//Loop next source folder at current level
        }
    }
}
