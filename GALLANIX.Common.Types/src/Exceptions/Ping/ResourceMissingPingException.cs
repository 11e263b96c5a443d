/*
 * PingExceptionBase subtype that carries only a message and an optional inner exception. Callers
 * tell it apart from the sibling ping exceptions by its type.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions.Ping
{
    [Serializable]
    public class ResourceMissingPingException : PingExceptionBase
    {
        public ResourceMissingPingException()
        {
        }


        public ResourceMissingPingException(string message)
            : base(message)
        {
        }


        public ResourceMissingPingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
