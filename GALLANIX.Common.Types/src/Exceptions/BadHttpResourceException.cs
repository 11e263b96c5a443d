/*
 * Plain exception type. When it is the inner exception of a MailboxPingException, the ping status
 * becomes BadResource.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions {
    [Serializable()]
    public class BadHttpResourceException : Exception
    {
        public BadHttpResourceException() 
            : base()
        {
        }

        public BadHttpResourceException(string errorMessage)
            : base(errorMessage)
        {
        }

        public BadHttpResourceException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx)
        {
        }
    }
}
