/*
 * Plain counters of one migration pass, set by whatever runs the pass. The only computed value is
 * the destination difference.
 */
namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Item, folder and failure counters of one migration pass; MigrationReport adds the verdicts
    /// and the printed sections.
    /// </summary>
    public class MigrationStatsByType
    {
        public int NEW_NumBatchesFail { get; set; }
        public int NEW_NumFolderContentFail { get; set; }
        public int NEW_NumFoldersFail { get; set; }
        public int NEW_NumFoldersSuccess { get; set; }
        public int NEW_NumMailboxesFail { get; set; }
        public int NEW_NumItemsFailUnexpected { get; set; }
        public int NEW_NumItemsFailExpected { get; set; }
        public int NEW_NumItemsFail { get; set; }
        public int NEW_NumSourceItems { get; set; }
        public int NEW_NumSourceFolders { get; set; }
        public int NEW_NumDestinationItemsPre { get; set; }
        public int NEW_NumDestinationItemsPost { get; set; }
        /// <summary>
        /// Computed on each read and not stored. For example, Pre 120 and Post 150 give 30. The
        /// result is negative if the destination has fewer items afterwards.
        /// </summary>
        public int NEW_NumDestinationItemsDiff { get { return NEW_NumDestinationItemsPost - NEW_NumDestinationItemsPre; } }
        public int NEW_NumItemsSuccess { get; set; }
        public int NEW_NumItemsCompleted { get; set; }
        public int NEW_NumItemsMigrated { get; set; }
        public int NEW_NumItemsReplaced { get; set; }
        public int NEW_NumItemsDeleted { get; set; }
        public int NEW_NumItemsSkipped { get; set; }
        public int NEW_NumMessagesMissingBody { get; set; }
        /// <summary>
        /// Unlike the NEW_ counters of this pass, the TODATE_ values are running totals.
        /// </summary>
        public int TODATE_NumItemsMigrated { get; set; }
        public int TODATE_PreviousNumItemsMigrated { get; set; }
    }
}
