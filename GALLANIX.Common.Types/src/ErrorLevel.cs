namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Numbers rise from item to mailbox, but the mapping to older levels is not in numeric order,
    /// so convert old values by the mapping, not by number.
    /// </summary>
    public enum ErrorLevel
    {
        // This replaces GALLANIX.Common.Types.ItemErrorLevel
        // Which in turn replaces 
        // IxtaDex.MigrationSyncService.Q.Q_Core.MigrationErrorLevel

        // Note - names have been changed to be consistent with Fabric/EWS terminology
        Unknown = 0,
        ItemError = 1,      // same as old GALLANIX.Common.Types.ItemErrorLevel.ContentError     MigrationErrorLevel.E3_ContentError (Probably need an Item level type too)
        BatchError = 2,     // same as old GALLANIX.Common.Types.ItemErrorLevel.IndividualError   MigrationErrorLevel.E2_IndividualError
        FolderContentError = 3, // same as old GALLANIX.Common.Types.ItemErrorLevel.TypeError      MigrationErrorLevel.E6_TypeError
        FolderError = 4,    // same as old GALLANIX.Common.Types.ItemErrorLevel.RecoverableError  MigrationErrorLevel.E4_RecoverableError
        MailboxError = 5,   // same as old GALLANIX.Common.Types.ItemErrorLevel.MailboxError      MigrationErrorLevel.E1_MailboxError
        // Never ItemErrorLevel.E5_SourceError
    }
}
