/*
 * Declares an exception type with no members of its own; both constructors pass the message, and
 * optionally the causing exception, to Exception.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class EpicException : Exception
    {
        public EpicException(string message)
            : base(message)
        {
        }

        public EpicException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
