/*
 * Outcomes of a sync run with implicit values, so Success is 0 and is the default. Inserting a
 * member shifts every later value.
 */
namespace GALLANIX.Common.Types
{
    public enum SyncResult
    {

        Success,
        MigrationAlreadyComplete,
        MigrateMailSetToNo,
        BadStateFile,
        UnauthorizedAtSource,
        UnauthorizedAtDestination,
        ForbiddenAtSource,
        NoSourceMailboxAssociatedWithAddress,
        /// <summary>
        /// Error and Exception are distinct results, with the adjacent values 8 and 9.
        /// </summary>
        Error,
        Exception,
        ShutdownInitiated,
        StopAndCloseCtpTask,
        StopAndRescheduleCtpTask,
        SourceDown,
        TryAgainLater,
        ErrorCreatingFolderMapDict,
        ErrorConfiguringLanugageAndTimezone,
        ImpersonationPermissionsProblem,
        NeedsToRescheduleOnLargeMigrationController,
        DeltaTooLarge,
        ZeroMessageInSource,
        CategoryDeserializationProblem
    }
}
