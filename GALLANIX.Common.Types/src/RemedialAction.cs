/*
 * Follow-up actions taken after an error, with Unknown as the zero default.
 */
namespace GALLANIX.Common.Types
{
    public enum RemedialAction
    {
        Unknown = 0,
        None = 1,
        Retry = 2,
        CreateMigrationTask = 3,
        CreatePartnerAlert = 4,
        MarkComplete = 5
    }
}
