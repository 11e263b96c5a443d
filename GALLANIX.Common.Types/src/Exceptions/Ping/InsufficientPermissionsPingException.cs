/*
 * PingExceptionBase subtype, so a catch on the base type also catches it. It adds no data, so only
 * its type distinguishes it from its siblings.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions.Ping
{
    [Serializable]
    public class InsufficientPermissionsPingException : PingExceptionBase
    {
        public InsufficientPermissionsPingException()
        {
        }


        public InsufficientPermissionsPingException(string message)
            : base(message)
        {
        }


        public InsufficientPermissionsPingException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
