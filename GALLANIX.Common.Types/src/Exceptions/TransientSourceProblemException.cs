/*
 * Exception that requires both a message and the inner exception that caused it.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class TransientSourceProblemException : Exception
    {
        public TransientSourceProblemException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
