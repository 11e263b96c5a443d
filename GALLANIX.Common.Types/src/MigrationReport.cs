/*
 * Adds throughput, target-size, sync, snapshot and error data to the counters inherited from
 * MigrationStatsByType, and derives verdicts from those counters. MovedAnything, TouchedEverything
 * and MovedEverything are increasingly strict tests of success. IsValid depends on
 * ValidationErrorMessage, which allows up to 1% unexpected item failures. The Print methods each
 * render one section as text, and PrintAll joins them. StatsOnly gives a copy without the large
 * snapshot and trace strings.
 */
using System;
using System.Text;
using GALLANIX.Common.Types.Migration;

namespace GALLANIX.Common.Types
{
    public class MigrationReport : MigrationStatsByType
    {

        public int ItemMovementPerHourRecentInterval { get; set; }
        public int ItemMovementPerHourTotal { get; set; }
        public int ItemMovementPerHourRecent { get; set; }
        public DateTime TGT_MailboxEarliestDateMoved { get; set; }
        /// <summary>
        /// Held in bytes; PrintNumbers also shows it in KB and MB.
        /// </summary>
        public long TGT_MailboxInitialSize { get; set; }
        public long TGT_MailboxSize { get; set; }
        public long TGT_MailboxDataMoved { get; set; }
        public long TGT_MailboxDataMovedLastHour { get; set; }
        public long TGT_MailboxDataMovedRecent { get; set; }
        public long TGT_MailboxDataMovedRecentInterval { get; set; }
        public int STATE_PreviousSize { get; set; }
        public int STATE_CurrentSize { get; set; }

        public bool SYNC_PerformedSync { get; set; }
        public int SYNC_NumItemsReflagged { get; set; }
        public int SYNC_NumItemsDeletedFromDestination { get; set; }

        public string SNAPSHOT_SourceMailbox { get; set; }
        public string TRACE_Migration { get; set; }
        public string SNAPSHOT_DestinationMailboxPre { get; set; }
        public string SNAPSHOT_DestinationMailboxPost { get; set; }

        public string SNAPSHOT_SourceMailboxByType { get; set; }
        public string SNAPSHOT_DestinationMailboxByTypePre { get; set; }
        public string SNAPSHOT_DestinationMailboxByTypePost { get; set; }

        public string SNAPSHOT_SourceDestDiff { get; set; }

        public string ErrorSummary { get; set; }
        public string ErrorDetails { get; set; }
        public MigrationErrorReport ErrorReport { get; set; }

        public ErrorRemedialAction NextAction { get; set; }

        /// <summary>
        /// True only when NEW_NumItemsSuccess is positive.
        /// </summary>
        public bool MovedAnything { get { return NEW_NumItemsSuccess > 0; } }

        /// <summary>
        /// False if any listed condition holds: any batch, folder, folder-content, mailbox or
        /// unexpected item failure. Folder successes must exactly equal source folders.
        /// Migrated-to-date plus expected failures must cover the source items: 1000 source, 980
        /// migrated and 10 expected gives 1000 &gt; 990, so false. Item failures must stay within
        /// 10%: 150 of 1000 exceeds 100.
        /// </summary>
        public bool MovedEverything
        {
            get
            {
                return !(
                    NEW_NumBatchesFail > 0 ||
                    NEW_NumFolderContentFail > 0 ||
                    NEW_NumFoldersFail > 0 ||
                    NEW_NumMailboxesFail > 0 ||
                    NEW_NumItemsFailUnexpected > 0 ||
                    NEW_NumSourceItems > TODATE_NumItemsMigrated + NEW_NumItemsFailExpected ||
                    NEW_NumFoldersSuccess < NEW_NumSourceFolders ||
                    NEW_NumFoldersSuccess > NEW_NumSourceFolders ||
                    NEW_NumDestinationItemsDiff < NEW_NumItemsMigrated - NEW_NumItemsDeleted ||
                    NEW_NumDestinationItemsPost + NEW_NumItemsFailExpected < NEW_NumSourceItems ||
                    NEW_NumItemsFail > NEW_NumSourceItems * 0.1f
                    );
            }
        }

        /// <summary>
        /// Weaker than MovedEverything: it needs some item success and no batch, folder,
        /// folder-content or mailbox failure. It ignores item failures and item totals.
        /// </summary>
        public bool TouchedEverything
        {
            get
            {
                return (MovedAnything && NEW_NumBatchesFail == 0 && NEW_NumFolderContentFail == 0 && NEW_NumFoldersFail == 0 && NEW_NumMailboxesFail == 0);
            }
        }

        /// <summary>
        /// A clean run still produces a message of one newline, which counts as whitespace, so the
        /// report is valid.
        /// </summary>
        public bool IsValid
        {
            get { return string.IsNullOrWhiteSpace(ValidationErrorMessage); }
        }

        /// <summary>
        /// MemberwiseClone makes a shallow copy: ErrorReport and other reference members stay
        /// shared with the original. Only four strings are cleared. The by-type snapshots,
        /// SNAPSHOT_SourceDestDiff, ErrorSummary and ErrorDetails are kept, and the original report
        /// is left untouched.
        /// </summary>
        public MigrationReport StatsOnly()
        {
            var ret = (MigrationReport)MemberwiseClone();
            ret.SNAPSHOT_DestinationMailboxPost = null;
            ret.SNAPSHOT_DestinationMailboxPre = null;
            ret.SNAPSHOT_SourceMailbox = null;
            ret.TRACE_Migration = null;
            return ret;
        }

        /// <summary>
        /// Rebuilt on every access. It always starts with a newline. Unexpected failures are
        /// tolerated up to 1% of source items: with 1000 source items, 10 pass and 11 add a line.
        /// With zero source items, any unexpected failure adds a line.
        /// </summary>
        public string ValidationErrorMessage
        {
            get
            {
                var sb = new StringBuilder();

                sb.AppendLine();
                if (NEW_NumBatchesFail > 0) sb.AppendLine("One or more batch failures were encountered.");
                if (NEW_NumFolderContentFail > 0) sb.AppendLine("One or more folder content failures were encountered.");
                if (NEW_NumFoldersFail > 0) sb.AppendLine("One or more folder creation failures were encountered.");
                if (NEW_NumMailboxesFail > 0) sb.AppendLine("One or more mailbox failures were encountered.");
                if (NEW_NumItemsFailUnexpected > NEW_NumSourceItems * 0.01f) sb.AppendLine("Unexpected errors exceeded 1% of source messages. See error summary.");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Lists the verdicts first and then the counters. The two TODATE lines print the migrated
        /// counters under labels that end in "NumItemsSuccess".
        /// </summary>
        public string PrintNumbers()
        {
            var sb = new StringBuilder();

            sb.AppendLine(string.Format("TouchedEverything: {0}", TouchedEverything));
            sb.AppendLine(string.Format("MovedAnything: {0}", MovedAnything));
            sb.AppendLine(string.Format("MovedEverything: {0}", MovedEverything));
            sb.AppendLine(string.Format("IsValid: {0}", IsValid));

            sb.AppendLine(string.Format("NEW_NumSourceItems: {0}", NEW_NumSourceItems));
            sb.AppendLine(string.Format("NEW_NumSourceFolders: {0}", NEW_NumSourceFolders));
            sb.AppendLine(string.Format("NEW_NumDestinationItemsPre: {0}", NEW_NumDestinationItemsPre));
            sb.AppendLine(string.Format("NEW_NumDestinationItemsPost: {0}", NEW_NumDestinationItemsPost));
            sb.AppendLine(string.Format("NEW_NumDestinationItemsDiff: {0}", NEW_NumDestinationItemsDiff));
            sb.AppendLine(string.Format("NEW_NumItemsSuccess: {0}", NEW_NumItemsSuccess));
            sb.AppendLine(string.Format("NEW_NumItemsCompleted: {0}", NEW_NumItemsCompleted));
            sb.AppendLine(string.Format("NEW_NumItemsMigrated: {0}", NEW_NumItemsMigrated));
            sb.AppendLine(string.Format("NEW_NumItemsReplaced: {0}", NEW_NumItemsReplaced));
            sb.AppendLine(string.Format("NEW_NumItemsDeleted: {0}", NEW_NumItemsDeleted));
            sb.AppendLine(string.Format("NEW_NumItemsSkipped: {0}", NEW_NumItemsSkipped));
            sb.AppendLine(string.Format("NEW_NumFoldersSuccess: {0}", NEW_NumFoldersSuccess));
            sb.AppendLine(string.Format("NEW_NumItemsFail: {0}", NEW_NumItemsFail));
            sb.AppendLine(string.Format("NEW_NumItemsFailUnexpected: {0}", NEW_NumItemsFailUnexpected));
            sb.AppendLine(string.Format("NEW_NumItemsFailExpected: {0}", NEW_NumItemsFailExpected));
            sb.AppendLine(string.Format("NEW_NumBatchesFail: {0}", NEW_NumBatchesFail));
            sb.AppendLine(string.Format("NEW_NumFolderContentFail: {0}", NEW_NumFolderContentFail));
            sb.AppendLine(string.Format("NEW_NumFoldersFail: {0}", NEW_NumFoldersFail));
            sb.AppendLine(string.Format("NEW_NumMailboxesFail: {0}", NEW_NumMailboxesFail));

            sb.AppendLine(string.Format("TODATE_NumItemsSuccess: {0}", TODATE_NumItemsMigrated));
            sb.AppendLine(string.Format("TODATE_PreviousNumItemsSuccess: {0}", TODATE_PreviousNumItemsMigrated));

            sb.AppendLine(string.Format("SYNC_PerformedSync: {0}", SYNC_PerformedSync));
            sb.AppendLine(string.Format("SYNC_NumItemsReflagged: {0}", SYNC_NumItemsReflagged));
            sb.AppendLine(string.Format("SYNC_NumItemsDeletedFromDestination: {0}", SYNC_NumItemsDeletedFromDestination));

            sb.AppendLine(string.Format("ItemMovementPerHourRecentInterval: {0}", ItemMovementPerHourRecentInterval));
            sb.AppendLine(string.Format("ItemMovementPerHourTotal: {0}", ItemMovementPerHourTotal));
            sb.AppendLine(string.Format("ItemMovementPerHourRecent: {0}", ItemMovementPerHourRecent));
            sb.AppendLine(string.Format("TGT_MailboxEarliestDateMoved: {0}", TGT_MailboxEarliestDateMoved));
            // Integer division truncates: 1,572,864 bytes shows as 1536 KB and 1 MB, and 1023
            // bytes shows as 0 KB.
            sb.AppendLine(string.Format("TGT_MailboxInitialSize: {0} bytes = {1} KB = {2} MB", TGT_MailboxInitialSize, TGT_MailboxInitialSize / 1024, TGT_MailboxInitialSize / (1024 * 1024)));
            sb.AppendLine(string.Format("TGT_MailboxSize: {0} bytes = {1} KB = {2} MB", TGT_MailboxSize, TGT_MailboxSize / 1024, TGT_MailboxSize / (1024 * 1024)));
            sb.AppendLine(string.Format("TGT_MailboxDataMoved: {0} bytes = {1} KB = {2} MB", TGT_MailboxDataMoved, TGT_MailboxDataMoved / 1024, TGT_MailboxDataMoved / (1024 * 1024)));
            sb.AppendLine(string.Format("TGT_MailboxDataMovedLastHour: {0} bytes = {1} KB = {2} MB", TGT_MailboxDataMovedLastHour, TGT_MailboxDataMovedLastHour / 1024, TGT_MailboxDataMovedLastHour / (1024 * 1024)));
            sb.AppendLine(string.Format("TGT_MailboxDataMovedRecent: {0} bytes = {1} KB = {2} MB", TGT_MailboxDataMovedRecent, TGT_MailboxDataMovedRecent / 1024, TGT_MailboxDataMovedRecent / (1024 * 1024)));
            sb.AppendLine(string.Format("TGT_MailboxDataMovedRecentInterval: {0} bytes = {1} KB = {2} MB", TGT_MailboxDataMovedRecentInterval, TGT_MailboxDataMovedRecentInterval / 1024, TGT_MailboxDataMovedRecentInterval / (1024 * 1024)));

            sb.AppendLine(string.Format("NEW_NumMessagesMissingBody: {0}", NEW_NumMessagesMissingBody));

            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the report is valid and ErrorSummary is empty. The
        /// validation text begins with its own newline, so the messages start on the line after the
        /// label.
        /// </summary>
        public string PrintErrors()
        {
            var sb = new StringBuilder();
            if (!IsValid)
            {
                sb.AppendLine(string.Format("Validation Error: {0}", ValidationErrorMessage));
            }

            if (!string.IsNullOrEmpty(ErrorSummary))
            {
                sb.AppendLine("ErrorSummary:");
                sb.AppendLine(ErrorSummary);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Always writes the header. A null ErrorDetails adds just a newline.
        /// </summary>
        public string PrintErrorDetails()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Error Details:");
            sb.AppendLine(ErrorDetails);
            return sb.ToString();
        }

        /// <summary>
        /// A snapshot set to an empty string still gets its header, because only null is skipped.
        /// The placeholder text appears only when every snapshot is null.
        /// </summary>
        public string PrintSnapshots()
        {
            var sb = new StringBuilder();
            if (SNAPSHOT_SourceMailbox != null)
            {
                sb.AppendLine("Source Mailbox Snapshot:");
                sb.AppendLine(SNAPSHOT_SourceMailbox);
                sb.AppendLine();
            }

            if (SNAPSHOT_SourceMailboxByType != null)
            {
                sb.AppendLine("Source Mailbox Snapshot By Type:");
                sb.AppendLine(SNAPSHOT_SourceMailboxByType);
                sb.AppendLine();
            }

            if (SNAPSHOT_DestinationMailboxPre != null)
            {
                sb.AppendLine("Destination Mailbox PreSnapshot:");
                sb.AppendLine(SNAPSHOT_DestinationMailboxPre);
                sb.AppendLine();
            }

            if (SNAPSHOT_DestinationMailboxByTypePre != null)
            {
                sb.AppendLine("Destination Mailbox Pre Snapshot By Type:");
                sb.AppendLine(SNAPSHOT_DestinationMailboxByTypePre);
                sb.AppendLine();
            }

            if (SNAPSHOT_DestinationMailboxPost != null)
            {
                sb.AppendLine("Destination Mailbox Post Snapshot:");
                sb.AppendLine(SNAPSHOT_DestinationMailboxPost);
                sb.AppendLine();
            }

            if (SNAPSHOT_DestinationMailboxByTypePost != null)
            {
                sb.AppendLine("Destination Mailbox Post Snapshot By Type:");
                sb.AppendLine(SNAPSHOT_DestinationMailboxByTypePost);
                sb.AppendLine();
            }

            if (SNAPSHOT_SourceDestDiff != null)
            {
                sb.AppendLine("Source to Dest Diff:");
                sb.AppendLine(SNAPSHOT_SourceDestDiff);
                sb.AppendLine();
            }

            if (sb.Length == 0)
            {
                sb.Append("Snapshots are empty.");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty string when the trace is null or empty, as it is on a StatsOnly copy.
        /// </summary>
        public string PrintMigrationTrace()
        {
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(TRACE_Migration))
            {
                sb.AppendLine("Migration Trace:");
                sb.AppendLine(TRACE_Migration);
                sb.AppendLine();
            }
            return sb.ToString();
        }


        /// <summary>
        /// A call with no arguments picks this overload over the one with optional parameters. Both
        /// include everything.
        /// </summary>
        public string PrintAll()
        {
            return PrintAll(true, true);
        }
        /// <summary>
        /// The order is numbers, errors, snapshots, then trace. The errors and trace sections are
        /// always appended, and each goes through AppendLine, so empty sections still leave blank
        /// lines.
        /// </summary>
        public string PrintAll(bool includeData = true, bool includeSnapshots = true)
        {
            var sb = new StringBuilder();
            if (includeData)
            {
                sb.AppendLine(PrintNumbers());
            }
            sb.AppendLine(PrintErrors());
            if (includeSnapshots)
            {
                sb.AppendLine(PrintSnapshots());
            }
            sb.AppendLine(PrintMigrationTrace());
            return sb.ToString();
        }
    }
}
