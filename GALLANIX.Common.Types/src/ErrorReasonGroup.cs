/*
 * Coarse error categories with the same names as ErrorReason's later members but different
 * numbers.
 */
namespace GALLANIX.Common.Types
{
    public enum ErrorReasonGroup
    {
        Unknown = 0,
        Permissions = 1,
        Connection = 2,
        Credentials = 3,
        BadData = 4,
        Size = 5,
        Other = 6
    }
}
