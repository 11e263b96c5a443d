/*
 * Marks an error as expected or unexpected, with Unknown as the zero default.
 */
namespace GALLANIX.Common.Types
{
    public enum ErrorType
    {
        Unknown = 0,
        Expected = 1,
        Unexpected = 2
    }
}
