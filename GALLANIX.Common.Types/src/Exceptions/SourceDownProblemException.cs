/*
 * Exception built only from a message and an inner cause.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class SourceDownProblemException : Exception
    {
        public SourceDownProblemException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
