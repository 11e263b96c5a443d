/*
 * Enumerates job kinds with explicit consecutive values 0 to 24, with NA as the default. Because
 * every member has a fixed number, new kinds can take 25 onward without shifting any existing
 * value.
 */
namespace GALLANIX.Common.Types
{
    public enum JobType
    {
        NA = 0,
        FullSnapshot = 1,
        FastSnapshot = 2,
        Merge = 3,
        Restore = 4,
        Delete = 5,
        CreateCredentials = 6,
        FullDelete = 7,
        UpdateStats = 8,
        BillPartner = 9,
        BillDistributor = 10,
        ExchangeDiscovery = 11,
        SharepointDiscovery = 12,
        CreateBackupService = 13,
        Batch = 14,
        Maintenance = 15,
        IndexEntities = 16,
        UpdateIndex = 17,
        SqlMaintenance = 18,
        EntityEnabled = 19,
        EntityDisabled = 20,
        EntityAdded = 21,
        EntityRemoved = 22,
        ArchiveServiceJobStatus = 23,
        ArchiveEntityJobStatus = 24
    }
}
