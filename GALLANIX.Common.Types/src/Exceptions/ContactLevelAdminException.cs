/*
 * Exception built only from a message, with no inner exception.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class ContactLevelAdminException : Exception
    {
        public ContactLevelAdminException(string message)
            : base(message)
        { }
    }
}
