/*
 * Exception built either with no arguments or with a message plus an inner cause; it has no
 * message-only constructor.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class SSINotConfiguredCorrectlyException : Exception
    {
        public SSINotConfiguredCorrectlyException(string message, Exception inner)
            : base(message, inner)
        {
        }

        public SSINotConfiguredCorrectlyException()
        {
        }

    }
}
