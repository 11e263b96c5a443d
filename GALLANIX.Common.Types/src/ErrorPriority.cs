/*
 * Ranks how urgent an error is, with lower numbers more urgent and Unknown as the zero default.
 */
namespace GALLANIX.Common.Types
{
    public enum ErrorPriority
    {
       Unknown = 0,
       Critical 	= 1,
       High 		= 2,
       Medium 		= 3,
       Low 		= 4,
       VeryLow 	        = 5
    }
}
