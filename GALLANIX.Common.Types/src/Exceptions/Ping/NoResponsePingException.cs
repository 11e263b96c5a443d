/*
 * Ping failure subtype with no extra data. Catch it by its own type, or through PingExceptionBase
 * together with its siblings.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions.Ping
{
    [Serializable]
    public class NoResponsePingException : PingExceptionBase
    {
        public NoResponsePingException()
        {
        }


        public NoResponsePingException(string message)
            : base(message)
        {
        }


        public NoResponsePingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
