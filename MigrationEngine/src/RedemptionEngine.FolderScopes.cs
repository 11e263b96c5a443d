/*
 * Sorts mail-store folders into scope labels by their default message class, decides whether each
 * folder falls inside the configured migration scopes, adds item counts to the migration
 * statistics, and writes per-scope status entries into the detailed results. FolderInAllowedScope
 * compares entry IDs against DeletedFolderID and SentFolderID, which FindSpecialFolders reads from
 * the session, so FindSpecialFolders must run first for Deleted Items and Sent Items to be told
 * apart from plain Mail. The scope strings used here ("Mail", "Calendar", "Rules" and the rest)
 * have to match both the entries in configuration.Scopes and the keys in DetailedResults. A second
 * group manages profiles: MakeProfileDefaultByName looks a profile up and passes it to
 * MakeProfileDefault, which checks the current default through SafeGetDefault before setting it.
 * The report methods collect a profile listing and send it to the server.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using GALLANIX.Common.Types;
using MigrationEngine.Properties;
using Redemption;

using BravoTro.MigrationAssistant.ClientFramework;
using BravoTro.MigrationAssistant.Helpers;
using BravoTro.MigrationAssistant.Helpers.Logging;
using BravoTro.MigrationAssistant.WebServiceObjects;
using static BravoTro.MigrationAssistant.Common.Constants.WebServiceConstants.Actions;


namespace MigrationEngine
{
    using DomainModel = global::Domain.Model;

    public partial class RedemptionEngine :
        IMigrationEngine,
        IProgressReporter
    {

        /// <summary>
        /// Adds this folder's item count to the statistics counter chosen by sFolderType and
        /// returns that count. GetFolderCounts fills folderItemCount and may also change
        /// folderCount through its ref. Only when it returns true is the folder tallied and a
        /// statistic changed.
        /// </summary>
        private int CountFolderItems(ClientMigrationStatistics statistics, RDOFolder folder, string sFolderType, ref int folderCount)
        {
            // Starts at zero so the returned count is defined even when GetFolderCounts adds
            // nothing. When GetFolderCounts returns false, whatever it left here is still
            // returned, but no statistic changes.
            int folderItemCount= 0;
            if (GetFolderCounts(folder, ref folderCount, ref folderItemCount))
            {
                // This increment comes on top of any change GetFolderCounts already made to
                // folderCount.
                folderCount++;
                // The labels are the ones FolderInAllowedScope assigns, and a string switch is
                // case-sensitive. For example, a folder labelled "Contacts" with 40 items adds 40
                // to NumberOfContactsCreated.
                switch (sFolderType)
                {
                    case "Calendar":
                        statistics.NumberOfAppointmentsCreated += folderItemCount;
                        break;

                    case "Contacts":
                        statistics.NumberOfContactsCreated += folderItemCount;
                        break;
                    case "Tasks":
                        statistics.NumberOfTasksCreated += folderItemCount;
                        break;
                    case "Notes":
                        statistics.NumberOfNotesCreated += folderItemCount;
                        break;
                    // "Mail", "Sent Items", "Deleted Items", "Sync Issues", "Unknown" and any
                    // other label all count as messages. A "Sent Items" folder with 12 items adds
                    // 12 to NumberOfMessagesCreated.
                    default:
                        statistics.NumberOfMessagesCreated += folderItemCount;
                        break;
                }
            }
            return folderItemCount;
        }


        /// <summary>
        /// Returns the first folder in setOfFolders whose name matches folderName ignoring case, or
        /// null when no folder matches or the enumeration throws. Callers must check for null.
        /// </summary>
        private static RDOFolder FindFolder(RDOFolders setOfFolders, string folderName)
        {
            RDOFolder folderFound = null;

            try
            {
                // The folders are checked in the collection's order, and the loop stops at the
                // first hit. A later folder with an exact name therefore does not override an
                // earlier prefix match.
                foreach (RDOFolder folder in setOfFolders)
                {
                    // If folderName is null, this comparison is false and the Equals call in the
                    // next branch throws. That lands in the catch, so the method returns null.
                    if (folder.Name.Equals(folderName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Setting folderFound only right before break means an exception later in
                        // the loop cannot leave a half-found result.
                        folderFound = folder;
                        break;
                    }
                    else if(folderName.Equals("CALENDAR", StringComparison.InvariantCultureIgnoreCase) &&
                        folder.Name.ToUpperInvariant().StartsWith("CALENDAR"))
                    {
                        folderFound = folder;
                        break;
                    }
                }
            }
            catch(Exception ex)
            {
                // The exception is logged and not rethrown, so the caller sees the same null as
                // for "not found".
                ClientAppLogging.Log(string.Format("Exception in FindFolder '{0}'.",folderName), ex);
            }

            return folderFound;
        }

        /// <summary>
        /// This gets the default message class but catches exceptions and safely returns string.Empty
        ///  for a problematic folder.
        /// </summary>
        private static string SafeGetDefaultMessageClass(Redemption.RDOFolder folder)
        {
            // The empty string is what the method returns when the folder is null, when reading
            // DefaultMessageClass throws, or when the class is not one of the six accepted values.
            string type = "";
            // The name is captured once so that every log message below can show it, including the
            // one in the catch.
            string folderName = folder != null ? folder.Name : null;

            if(folder != null)
            {
                try
                {
                    // The value is stored before it is checked, so an accepted class is returned
                    // with the casing the folder reported. For example, "IPM.Note" comes back as
                    // "IPM.Note".
                    type = folder.DefaultMessageClass;
                    // Upper-invariant comparison lets "ipm.task" and "IPM.TASK" match the same
                    // case without depending on the current culture.
                    switch (type.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                        case "IPM.JOURNAL":
                        case "IPM.TASK":
                        case "IPM.APPOINTMENT":
                        case "IPM.CONTACT":
                        case "IPM.STICKYNOTE":
                            break;

                        // ACTIVITY and IMAP are listed explicitly but share the default branch:
                        // they are logged and blanked like any unrecognized class. For example,
                        // "IPM.Imap" returns "".
                        case "IPM.ACTIVITY":
                        case "IPM.IMAP":
                        default:
                            ClientAppLogging.Log(
                                string.Format("Ignoring DefaultMessageClass: Mailbox folder {0} type is '{1}'", folderName, type),
                                TraceEventType.Error);
                            type = "";
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // The log uses the exception message and does not read DefaultMessageClass again.
                    ClientAppLogging.Log(
                        string.Format("DefaultMessageClass: Mailbox folder {0} read failed: '{1}'", folderName, ex.Message),
                    TraceEventType.Error);
                }
            }
            else
            {
                // A null folder is logged and the empty type is returned without touching the
                // store.
                ClientAppLogging.Log(
                    string.Format("DefaultMessageClass called with null folder"),
                TraceEventType.Error);
            }
            return type;
        }

        /// <summary>
        /// This gets the rdoDefaultFolders enum value for a folder but catches exceptions and safely
        ///  returns Inbox folder enum value if not determined.
        /// </summary>
        private static Redemption.rdoDefaultFolders SafeGetDefaultFolderEnum(Redemption.RDOFolder folder)
        {
            // Inbox is the fallback: it is returned for a null folder, a failed read, or any class
            // with no mapping below.
            Redemption.rdoDefaultFolders folderEnum = Redemption.rdoDefaultFolders.olFolderInbox;
            if (folder != null)
            {
                string folderName = folder.Name;
                try
                {
                    // Unlike SafeGetDefaultMessageClass, this method maps classes to folder kinds
                    // instead of filtering them, so IPM.ACTIVITY gives a result here rather than
                    // being rejected.
                    string type = folder.DefaultMessageClass;
                    // Matching is case-insensitive through ToUpperInvariant. For example,
                    // "IPM.Appointment" becomes "IPM.APPOINTMENT" and maps to olFolderCalendar.
                    switch (type.ToUpperInvariant())
                    {
                        case "IPM.NOTE":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderInbox;
                            break;

                        case "IPM.JOURNAL":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderJournal;
                            break;

                        case "IPM.TASK":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderTasks;
                            break;

                        case "IPM.APPOINTMENT":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderCalendar;
                            break;

                        case "IPM.CONTACT":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderContacts;
                            break;

                        case "IPM.STICKYNOTE":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderNotes;
                            break;

                        // Activity folders are mapped to the same journal enum as IPM.JOURNAL.
                        case "IPM.ACTIVITY":
                            folderEnum = Redemption.rdoDefaultFolders.olFolderJournal;
                            break;

                        // These classes, and any unlisted one, keep the Inbox value set at the
                        // start. For example, "IPM.DistList" logs an error and returns
                        // olFolderInbox.
                        case "IPM.DOCUMENT":
                        case "IPM.IMAP":
                        case "IPM.DISTLIST":
                        default:
                            ClientAppLogging.Log(
                                string.Format("Mailbox folder {0} defaultMessageClass is '{1}' and will be treated at Mail", folderName, type),
                                TraceEventType.Error);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // A failed read leaves folderEnum at Inbox; the exception is logged with the
                    // folder name and not rethrown.
                    ClientAppLogging.Log(
                        string.Format("DefaultMessageClass: Mailbox folder {0} read failed: '{1}'", folderName, ex.Message),
                    TraceEventType.Error);
                }
            }
            else
            {
                ClientAppLogging.Log(
                    string.Format("DefaultMessageClass called with null folder"),
                TraceEventType.Error);
            }
            return folderEnum;
        }

        /// <summary>
        /// Relies on Redemption .DefaultMessageClass string value: "IPM.Note", "IPM.Appointment", "IPM.Task", "IPM.Contact", "IPM.JOURNAL", "IPM.STICKYNOTE", "IPM.ACTIVITY", or "IPM.IMAP"
        /// </summary>
        private bool FolderInAllowedScope(DomainModel.Configuration configuration, RDOFolder folder, out string sFolderType)
        {
            // "Unknown" stays the label whenever the class is unrecognized or an exception is
            // caught below. It passes the scope test only if Scopes itself contains "Unknown".
            sFolderType = "Unknown";
            string folderName = folder != null ? folder.Name : null;
            // A null name is replaced with placeholder text so that the folderName.Equals call in
            // the Sync Issues check cannot throw. The placeholder never equals a Sync Issues name.
            if (folder != null && folderName == null)
            {
                ClientAppLogging.Log(
                    string.Format("Mailbox folder name is null. Type is '{0}'", folder.DefaultMessageClass),
                TraceEventType.Error);
                folderName = "<source folder name read error>";
            }
            else if (folder != null && string.IsNullOrEmpty(folderName))
            {
                ClientAppLogging.Log(
                    string.Format("Mailbox folder name is empty. Type is '{0}'", folder.DefaultMessageClass),
                TraceEventType.Error);
                folderName = "<source folder name was blank>";
            }
            if(folder != null)
            {
                try
                {
                    // Lower-invariant matching makes "IPM.Note" and "IPM.NOTE" equivalent. A null
                    // class makes ToLowerInvariant throw into the catch, which leaves the label as
                    // "Unknown".
                    switch (folder.DefaultMessageClass.ToLowerInvariant())
                    {
                        case "ipm.note":
                        case "ipm.imap":
                            // Entry IDs are compared as exact strings against the IDs
                            // FindSpecialFolders stored. The order matters: Deleted Items is
                            // tested first, then Sent Items, then the Sync Issues name.
                            if (folder.EntryID.Equals(this.DeletedFolderID))
                            {
                                sFolderType = "Deleted Items";
                            }
                            else if (folder.EntryID.Equals(this.SentFolderID))
                            {
                                sFolderType = "Sent Items";
                            }
                            else if (folderName.Equals("SYNC ISSUES", StringComparison.InvariantCultureIgnoreCase) ||
                                    folderName.Equals(Resources.FolderName_SyncIssues, StringComparison.InvariantCultureIgnoreCase))
                            {
                                sFolderType = "Sync Issues";
                            }
                            else
                            {
                                // Any other note or IMAP folder, user-created ones included, is
                                // labelled as plain Mail.
                                sFolderType = "Mail";
                            }
                            break;

                        // Activity and journal folders are grouped with tasks, so they are counted
                        // and scoped as "Tasks".
                        case "ipm.activity":
                        case "ipm.journal":
                        case "ipm.task":
                            sFolderType = "Tasks";
                            break;

                        case "ipm.appointment":
                            sFolderType = "Calendar";
                            break;

                        case "ipm.stickynote":
                            sFolderType = "Notes";
                            break;

                        case "ipm.contact":
                            sFolderType = "Contacts";
                            break;

                        default:
                            //unknown folder type...
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from DefaultMessageClass or EntryID is logged, and the scope
                    // check below still runs with the label reached so far, normally "Unknown".
                    ClientAppLogging.Log(
                        string.Format("Exception on Mailbox folder '{0}'. Error is '{1}'", folderName, ex.Message),
                    TraceEventType.Error);
                }

                // The folder is allowed only when its label appears in Scopes. For example, a
                // Calendar folder passes only if Scopes contains "Calendar".
                if (configuration.Scopes.Contains(sFolderType))
                {
                    return true;
                }
            }
            else
            {
                // A null folder is logged and reported as out of scope.
                ClientAppLogging.Log(
                    string.Format("FolderInAllowedScope called with null folder"),
                TraceEventType.Error);
            }
            return false;
        }

        private bool AreCategoriesInScope(DomainModel.Configuration configuration)
        {
            // Categories and Rules are settings scopes, checked by their exact scope names.
            return configuration.Scopes.Contains("Categories");
        }

        private bool AreRulesInScope(DomainModel.Configuration configuration)
        {
            return configuration.Scopes.Contains("Rules");
        }

        private bool IsAnyDataInScope(DomainModel.Configuration configuration)
        {
            // True when at least one of the eight data scopes is configured. Settings scopes do
            // not count: with Scopes = {"Rules", "Signature Settings"} this returns false.
            return configuration.Scopes.Contains("Mail") || configuration.Scopes.Contains("Deleted Items") ||
                configuration.Scopes.Contains("Sent Items") || configuration.Scopes.Contains("Contacts") ||
                configuration.Scopes.Contains("Calendar") || configuration.Scopes.Contains("Journal Items") ||
                configuration.Scopes.Contains("Tasks") || configuration.Scopes.Contains("Notes");
        }

        /// <summary>
        /// Writes newSetting for each of the eight data scopes that is configured, through
        /// UpdateStatusInDetailedResults. Scopes that are not configured are left untouched in the
        /// results.
        /// </summary>
        private void UpdateResultForDataItemsInScope(DomainModel.Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            //<tasks>
            //<task name="Update Results for Data Items In Scope">
            if (configuration.Scopes.Contains("Mail"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);
            }

            if (configuration.Scopes.Contains("Deleted Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);
            }

            if (configuration.Scopes.Contains("Sent Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);
            }

            if (configuration.Scopes.Contains("Contacts"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);
            }

            if (configuration.Scopes.Contains("Calendar"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);
            }

            if (configuration.Scopes.Contains("Journal Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);
            }
            if (configuration.Scopes.Contains("Tasks"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);
            }

            if (configuration.Scopes.Contains("Notes"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
            }
            //</task>
            //</tasks>
        }

        /// <summary>
        /// Makes the same UpdateStatusInDetailedResults calls, over the same eight data scopes and
        /// in the same order, as UpdateResultForDataItemsInScope.
        /// </summary>
        private void AddResultForDataItemsInScope(DomainModel.Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            //<tasks>
            //<task name="Add Results for Data Items In Scope">
            if (configuration.Scopes.Contains("Mail"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Mail", newSetting);
            }

            if (configuration.Scopes.Contains("Deleted Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Deleted Items", newSetting);
            }

            if (configuration.Scopes.Contains("Sent Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Sent Items", newSetting);
            }

            if (configuration.Scopes.Contains("Contacts"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Contacts", newSetting);
            }

            if (configuration.Scopes.Contains("Calendar"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar", newSetting);
            }

            if (configuration.Scopes.Contains("Journal Items"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Journal Items", newSetting);
            }
            if (configuration.Scopes.Contains("Tasks"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Tasks", newSetting);
            }

            if (configuration.Scopes.Contains("Notes"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Notes", newSetting);
            }
            //</task>
            //</tasks>
        }

        /// <summary>
        /// Covers the ten settings scopes, writing newSetting only for those present in
        /// configuration.Scopes. Data scopes are handled by the methods above.
        /// </summary>
        private void AddResultForSettingItemsInScope(DomainModel.Configuration configuration, DetailedResults detailedMigrationResults, string newSetting)
        {
            //<tasks>
            //<task name="Add Results for Setting Items In Scope">
            if (configuration.Scopes.Contains("PST Files"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "PST Files", newSetting);
            }

            if (configuration.Scopes.Contains("AutoComplete Data"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "AutoComplete Data", newSetting);
            }

            if (configuration.Scopes.Contains("Calendar Options"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Calendar Options", newSetting);
            }

            if (configuration.Scopes.Contains("Categories"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Categories", newSetting);
            }

            if (configuration.Scopes.Contains("Junk-Mail Options"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Junk-Mail Options", newSetting);
            }

            if (configuration.Scopes.Contains("Out Of Office Settings"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Out Of Office Settings", newSetting);
            }

            if (configuration.Scopes.Contains("Quick Steps"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Quick Steps", newSetting);
            }

            if (configuration.Scopes.Contains("Rules"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Rules", newSetting);
            }

            if (configuration.Scopes.Contains("Shared Mailboxes"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Shared Mailboxes", newSetting);
            }

            if (configuration.Scopes.Contains("Signature Settings"))
            {
                UpdateStatusInDetailedResults(detailedMigrationResults, "Signature Settings", newSetting);
            }
            //</task>
            //</tasks>
        }

        #region Abort processing

        /// <summary>
        /// Adds "Failed" status for items that are in scope but not in the result dictionary.
        /// This base function assumes standard 'keys' in the dictionary.
        /// </summary>
        /// <param name="configuration"></param>
        /// <param name="detailedMigrationResults"></param>
        private void AddFailedResultForItemsInScopeNotCompleted(DomainModel.Configuration configuration, DetailedResults detailedMigrationResults)
        {
            //<tasks>
            //<task name="Abort Processing" />
            //<task name="Add Result - Failed - for Data Items In Scope Not Completed" />
            string newSetting = ActionStatus.Failed;

            // AddStatusInDetailedResultsIfKeyNotPresent keeps any status already recorded, so only
            // configured scopes with no entry yet become Failed. For example, with Scopes =
            // {"Mail", "Rules"} and Mail already recorded, only Rules is added. This covers 19
            // names: Switch Profile, the eight data scopes and the ten settings scopes.
            if (configuration.Scopes.Contains("Switch Profile"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", newSetting);
            }

            if (configuration.Scopes.Contains("Mail"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", newSetting);
            }

            if (configuration.Scopes.Contains("Deleted Items"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", newSetting);
            }

            if (configuration.Scopes.Contains("Sent Items"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", newSetting);
            }

            if (configuration.Scopes.Contains("Contacts"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", newSetting);
            }

            if (configuration.Scopes.Contains("Calendar"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", newSetting);
            }

            if (configuration.Scopes.Contains("Journal Items"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", newSetting);
            }
            if (configuration.Scopes.Contains("Tasks"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", newSetting);
            }

            if (configuration.Scopes.Contains("Notes"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", newSetting);
            }

            if (configuration.Scopes.Contains("PST Files"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", newSetting);
            }

            if (configuration.Scopes.Contains("AutoComplete Data"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", newSetting);
            }

            if (configuration.Scopes.Contains("Calendar Options"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", newSetting);
            }

            if (configuration.Scopes.Contains("Categories"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", newSetting);
            }

            if (configuration.Scopes.Contains("Junk-Mail Options"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", newSetting);
            }

            if (configuration.Scopes.Contains("Out Of Office Settings"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", newSetting);
            }

            if (configuration.Scopes.Contains("Quick Steps"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", newSetting);
            }

            if (configuration.Scopes.Contains("Rules"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", newSetting);
            }

            if (configuration.Scopes.Contains("Shared Mailboxes"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", newSetting);
            }

            if (configuration.Scopes.Contains("Signature Settings"))
            {
                AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", newSetting);
            }
            //</task>
            //</tasks>
        }

        /// <summary>
        /// Adds "Failed" status for all of the known scope items that are not already in the result dictionary.
        /// This function assumes standard 'keys' in the dictionary.
        /// </summary>
        /// <param name="detailedMigrationResults"></param>
        private void AddFailedResultForAllScopes(DetailedResults detailedMigrationResults)
        {
            //<tasks>
            //<task name="Abort Processing" />
            //<task name="Add Result - Failed - for All Scope Items" />
            string newSetting = ActionStatus.Failed;

            // The same 19 names are added whatever the configuration says. Scopes that were never
            // selected also show up as Failed unless they already have an entry.
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Switch Profile", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Mail", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Deleted Items", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Sent Items", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Contacts", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Journal Items", newSetting);
            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Tasks", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Notes", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "PST Files", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "AutoComplete Data", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Calendar Options", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Categories", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Junk-Mail Options", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Out Of Office Settings", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Quick Steps", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Rules", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Shared Mailboxes", newSetting);

            AddStatusInDetailedResultsIfKeyNotPresent(detailedMigrationResults, "Signature Settings", newSetting);
            //</task>
            //</tasks>
        }


        #endregion

        /// <summary>
        /// Stores the entry IDs of the session's default Deleted Items and Sent Items folders for
        /// FolderInAllowedScope to compare against.
        /// </summary>
        private void FindSpecialFolders(RDOSession session)
        {
            // Both IDs are reset to "-1" first, so a failed lookup leaves a known value rather
            // than one from an earlier session.
            DeletedFolderID = "-1";
            SentFolderID = "-1";

            // If the Deleted Items lookup throws, the Sent Items lookup is skipped and both keep
            // "-1". The empty catch swallows the exception without logging.
            try
            {
                //<tasks>
                //<task name="Get Entry ID for Deleted Items Folder">
                DeletedFolderID = session.GetDefaultFolder(rdoDefaultFolders.olFolderDeletedItems).EntryID;
                //</task>
                //<task name="Get Entry ID for Sent Items Folder">
                SentFolderID = session.GetDefaultFolder(rdoDefaultFolders.olFolderSentMail).EntryID;
                //</task>
                //</tasks>
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Reads the Inbox of the given store rather than the session default, and returns null
        /// after logging if that throws. Callers must check for null.
        /// </summary>
        private RDOFolder GetDefaultInboxFolder(RDOStore store)
        {
            RDOFolder defaultInbox = null;
            try
            {
                defaultInbox = store.GetDefaultFolder(rdoDefaultFolders.olFolderInbox);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default inbox folder.", ex, TraceEventType.Error, 2000433);
            }

            return defaultInbox;
        }


        /// <summary>
        /// Unlike GetDefaultInboxFolder, this asks the session rather than a specific store. A
        /// failure is logged and yields null.
        /// </summary>
        private RDOFolder GetDeletedItemsFolder(RDOSession session)
        {
            RDOFolder deletedItemsRDO = null;

            try
            {
                deletedItemsRDO = session.GetDefaultFolder(rdoDefaultFolders.olFolderDeletedItems);
            }
            catch (Exception ex)
            {
                ClientAppLogging.Log("Unable to retrieve default deletedItems folder.", ex, TraceEventType.Error, 2000433);
            }

            return deletedItemsRDO;
        }

        /// <summary>
        /// Returns false without changing reason or wasAlreadyDefault when no profile collection
        /// can be obtained. When the name is not found, it returns false with the reason set by
        /// FindProfileByName.
        /// </summary>
        public bool MakeProfileDefaultByName(string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
        {
            ProfMan.Profiles profiles = GetProfManProfiles();
            if(profiles != null)
            {
                ProfMan.Profile filteredProfile = FindProfileByName(profiles, newDefaultProfileName, out reason);
                if(filteredProfile == null)
                {
                    return false;
                }

                return MakeProfileDefault(filteredProfile, newDefaultProfileName, ref reason,
                    ref wasAlreadyDefault);
            }
            return false;
        }

        /// <summary>
        /// Returns true when the profile was already the default or was made default here. It
        /// returns false for a null profile (with an empty reason) or when an exception is caught.
        /// </summary>
        public bool MakeProfileDefault(ProfMan.Profile newDefaultProfile, string newDefaultProfileName, ref string reason, ref bool wasAlreadyDefault)
        {
            bool modelProfileWasMadeDefault = false;
            // Both outputs are reset so that values the caller passed in never leak into the
            // result.
            wasAlreadyDefault = false; 
            reason = "";
            try
            {
                StringBuilder sb = new StringBuilder();

                if (newDefaultProfile != null)
                {
                    // SafeGetDefault returns false when reading Default fails, so an unreadable
                    // flag leads to an attempt to set it.
                    if (SafeGetDefault(newDefaultProfile))
                    {
                        modelProfileWasMadeDefault = true;
                        wasAlreadyDefault = true;
                        sb.AppendLine(string.Format("Profile '{0}' is currently the default.", newDefaultProfileName));
                    }
                    else
                    {
                        ClientAppLogging.Log(string.Format("Set Profile with Name '{0}' as the default profile.", newDefaultProfileName), TraceEventType.Verbose);
                        // Setting Default can throw. The catch then reports the failure and the
                        // method returns false, because modelProfileWasMadeDefault is still false
                        // at that point.
                        newDefaultProfile.Default = true;
                        sb.AppendLine(string.Format("Profile is now default: '{0}'", newDefaultProfileName));
                        modelProfileWasMadeDefault = true;
                    }

                    reason = sb.ToString();
                    ClientAppLogging.Log(reason, TraceEventType.Information);
                }
            }
            catch (Exception ex)
            {
                // When the exception message mentions COMException, the reason shows only that
                // word instead of the full message. The full exception is still passed to the log.
                if (ex.Message.Contains("COMException"))
                {
                    reason = string.Format("Exception attempting to make profile '{0}' default due to {1}", newDefaultProfileName, "COMException");
                }
                else
                {
                    reason = string.Format("Exception attempting to make profile '{0}' default due to {1}", newDefaultProfileName, ex.Message);
                }
                ClientAppLogging.Log(reason, ex, TraceEventType.Error, 2000438);
            }
            return modelProfileWasMadeDefault;
        }

        /// <summary>
        /// Reads the profile's Default flag, returning false instead of throwing when the read
        /// fails.
        /// </summary>
        private static bool SafeGetDefault(ProfMan.Profile profile)
        {
            try
            {
                return profile.Default;
            }
            catch (Exception e)
            {
                //this api call fails with COMException when option to 'Select Profile' is set.
                if(OfficeHelper.IsPickLogonProfile())
                {
                    // This is logged as a warning rather than an error because the failure is
                    // expected in this mode.
                    ClientAppLogging.Log(string.Format("User has 'Choose Profile' option enabled, so default is unavailable."), TraceEventType.Warning);
                }
                else
                {
                    ClientAppLogging.Log(string.Format("Exception attempting to get default value from profile '{0}'", profile.Name), e);
                }
                // False here means "unknown or not default", which MakeProfileDefault treats the
                // same as not default.
                return false;
            }
        }

        /// <summary>
        /// Method is paired with Profile page's Email Configuration Report Link.
        /// </summary>
        /// <returns></returns>
        public bool GetEmailConfigurationReport()
        {
            // The profile listing includes settings here, and the same text is both logged and
            // sent to the server.
            StringBuilder sb = new StringBuilder();
            AppendListOfExistingProfiles(sb, true);

            ClientAppLogging.Log(sb.ToString(), TraceEventType.Verbose);

            //Send report to server, including the entire profile settings.
            IssueReport report = new IssueReport(string.Format("Email Configuration Report"));
            // The issue and the report are both marked ReportOnly.
            report.AddIssue(sb.ToString(), InterventionLevelEnum.ReportOnly);
            report.interventionLevel = InterventionLevelEnum.ReportOnly;

            BravoTro.MigrationAssistant.ClientFramework.ClientOperations.SendIssueReport(report);

            // The result is true whenever the listing and the send complete without throwing.
            return true;
        }

        public bool AppendListOfExistingProfiles(StringBuilder sb, bool includeSettings = false, string profileNameToVerify = null, string serverValueToVerify = null)
        {
            // The profile collection is passed on as obtained, along with the optional
            // verification arguments, unchanged.
            ProfMan.Profiles profiles = GetProfManProfiles();
            return AppendListOfProfiles(profiles, sb, includeSettings, profileNameToVerify, serverValueToVerify);
        }
    }
}
