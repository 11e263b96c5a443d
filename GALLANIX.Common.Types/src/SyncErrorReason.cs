/*
 * Reasons a sync failed, with NA at 0. Names shared with ErrorReason carry different numbers here;
 * for example, PossibleSourceThrottling is 6 here but 5 there. Converting between the two must go
 * by name.
 */
namespace GALLANIX.Common.Types {
    public enum SyncErrorReason {
        NA = 0,
        NoMailboxAssociatedWithAddress = 1,
        TimeoutsReceived = 2,
        TryAgainMessageReceived = 3,
        SourceServerError = 4,
        DestinationServerError = 5,
        PossibleSourceThrottling = 6,
        TooManySourceConnections = 7,
        MimeOrSchemaError = 8,
        ExceededTypeFailureRate = 9, //Part of MailboxExceededFailureThreshold
        MailboxExceededBravoTroMigrationThreshold = 10, //Bravotro defines a failure threshold and formula for calculating it being exceeded.
        MailboxReportedAsFull = 11,
        NoItemsWereMigrated = 12,
        NeedsManualIntervention = 13,
        Other = 14,
        /// <summary>
        /// Unknown is 15 rather than zero; the zero value is NA.
        /// </summary>
        Unknown = 15,
        OperationCanceled = 16,
        MailboxFailure = 17,
        FolderOrContentOrBatchFailure = 18,
        NoSourceFoldersFound = 19,
        PossibleSourceUriChanged = 20,
        OtoOSameEmailAddressIssue = 21,
        SourceDown = 22
    }
}
