/*
 * Enumerates the sources a backup can be recorded as created from, valued 0 through 4.
 */
namespace GALLANIX.Common.Types.Backup
{
    public enum BackupCreationSource
    {
        WebPlanner,
        Attach,
        Syndication,
        PI,
        PIAmbigueous
    }
}
