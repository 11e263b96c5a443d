/*
 * Plain serializable exception with the three usual constructors (none, message, message plus
 * inner). It adds no data of its own, so callers tell it apart only by its type.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    [Serializable()]
    public class AdminRequiredException : Exception
    {
        public AdminRequiredException()
            : base()
        {
        }

        public AdminRequiredException(string errorMessage)
            : base(errorMessage)
        {
        }

        public AdminRequiredException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx)
        {
        }
    }
}
