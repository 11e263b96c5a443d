namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Event ids of the engine's error log entries about gathering and scanning data and
    /// migrating a store. ConfigurationCreationFailure is the id the engine's other
    /// "Configuration could not be constructed" entries use.
    /// </summary>
    public enum BravoTroErrorCodes
    {
        ConfigurationCreationFailure = 2000301,
        PSTDetailsGatheringError = 2000302,
        SourceMailboxScanningException = 2000303,
        DestinationMailboxScanningException = 2000304,
        MigrateStoreException = 2000305,
        DestinationMailboxPostScanningException = 2000306,
        SourceFolderScanningException = 2000307,
        DestinationFolderScanningException = 2000308
    }
}
