/*
 * Ping exception subtype. Because it derives from PingExceptionBase, callers can catch all ping
 * failures together and still tell this one apart by its type.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions.Ping
{
    [Serializable]
    public class ForbiddenPingException : PingExceptionBase
    {
        public ForbiddenPingException()
        {
        }
        

        public ForbiddenPingException(string message) : base(message)
        {
        }
        

        public ForbiddenPingException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
