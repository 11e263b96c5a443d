/*
 * Exception whose only constructor needs both a message and an inner cause.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class CantFindSMTPAdressException : Exception
    {
        public CantFindSMTPAdressException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
