/*
 * Classifies why a migration error happened, with Unknown as the zero default.
 */
namespace GALLANIX.Common.Types
{
    public enum ErrorReason
    {
        Unknown = 0,
        
        NoMailboxAssociatedWithAddress = 1,
        TimeoutsReceived = 2,
        DBUnavailableReceived = 3,
        SourceServerError = 4,
        PossibleSourceThrottling = 5,
        TooManySourceConnections = 6,
        MimeOrSchemaError = 7,
        ExceededTypeFailureRate = 8, //Part of MailboxExceededFailureThreshold
        MailboxExceededBravoTroMigrationThreshold = 9, //Bravotro defines a failure threshold and formula for calculating it being exceeded.
        MailboxReportedAsFull = 10,
        NoItemsWereMigrated = 11,
        NeedsManualIntervention = 12,

        /// <summary>
        /// The members from here on share their names with ErrorReasonGroup but not its numbers.
        /// Mapping between the two enums must therefore go by name, not by casting the value.
        /// </summary>
        Permissions = 13,
        Connection = 14,
        Credentials = 15,
        BadData = 16,
        Size = 17,
        Other = 18,
        DestCredentials = 19
    }
}
