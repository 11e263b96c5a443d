/*
 * Outcome of one migration pass: status, error reason, optional protocol and object types, an
 * error message and item counters. Two constructors and a factory build it. All of them start the
 * counters at zero and the label-category map empty, but they differ in which fields they leave
 * null.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.Common.Types
{
    public class MigrationPassResult
    {
        public Guid? migrationPassId { get; set; }
        public SyncResult syncResult { get; set; }
        public SyncErrorReason syncErrorReason { get; set; }
        /// <summary>
        /// Neither constructor nor ReturnSingle sets this, so it stays null until a caller assigns
        /// it.
        /// </summary>
        public ErrorRemedialAction remedialAction { get; set; }
        public EmailProtocol? emailProtocol { get; set; }
        public IEnumerable<MigrationObjectType> migrationObjectTypes { get; set; }
        public string ErrorMessage { get; set; }
        public int SourceItems { get; set; }                                       // Size of the source before this pass
        public int NewItemsMoved { get; set; }                                     // How many new items were actually moved this pass
        public int TotalItemsMoved { get; set; }                                   // Best estimate of actual numbers of items that are now at the target after this pass
        public bool DedupeLikelyNeeded { get; set; }                               // Whether or not we believe a dedup is likely needed after this pass
        public Dictionary<string, int> GoogleLabelCategories { get; set; }


        /// <summary>
        /// Leaves syncResult and syncErrorReason at their enum zero values rather than NA, and
        /// leaves remedialAction, emailProtocol and ErrorMessage null. migrationObjectTypes starts
        /// as an empty list.
        /// </summary>
        public MigrationPassResult(Guid? gMigrationPassId)
        {
            this.migrationPassId = gMigrationPassId;
            this.migrationObjectTypes = new List<MigrationObjectType>();
            this.SourceItems = 0;
            this.NewItemsMoved = 0;
            this.TotalItemsMoved = 0;
            this.DedupeLikelyNeeded = false;
            this.GoogleLabelCategories = new Dictionary<string, int>();
        }


        public MigrationPassResult(Guid? gMigrationPassId, SyncResult mySyncResult, SyncErrorReason? mySyncErrorReason = null, EmailProtocol? myEmailProtocol = null, IEnumerable<MigrationObjectType> myMOTs = null, string sErrorMessage = null)
        {
            this.migrationPassId = gMigrationPassId;
            this.syncResult = mySyncResult;
            // A null reason becomes SyncErrorReason.NA, so the field always holds a concrete
            // reason here.
            this.syncErrorReason = ((mySyncErrorReason == null) ? SyncErrorReason.NA : mySyncErrorReason.Value);
            this.emailProtocol = myEmailProtocol;
            // Stored as given, so a caller that omits myMOTs gets null rather than the empty list
            // the other constructor creates.
            this.migrationObjectTypes = myMOTs;
            this.ErrorMessage = sErrorMessage;

            this.SourceItems = 0;
            this.NewItemsMoved = 0;
            this.TotalItemsMoved = 0;
            this.DedupeLikelyNeeded = false;
            this.GoogleLabelCategories = new Dictionary<string, int>();
        }

        /// <summary>
        /// Builds through the first constructor, so migrationObjectTypes is an empty list and
        /// emailProtocol and remedialAction are null. A null reason maps to NA, as in the full
        /// constructor, and the result is wrapped in a one-element list.
        /// </summary>
        public static List<MigrationPassResult> ReturnSingle(Guid? gMigrationPassId, SyncResult mySyncResult, SyncErrorReason? mySyncErrorReason = null, string sErrorMessage = null)
        {
            MigrationPassResult myPassResult = new MigrationPassResult(gMigrationPassId);
            myPassResult.syncResult = mySyncResult;
            myPassResult.syncErrorReason = ((mySyncErrorReason == null) ? SyncErrorReason.NA : mySyncErrorReason.Value);
            myPassResult.ErrorMessage = sErrorMessage;
            List<MigrationPassResult> myPR = new List<MigrationPassResult>();
            myPR.Add(myPassResult);
            return myPR;
        }



    }
}
