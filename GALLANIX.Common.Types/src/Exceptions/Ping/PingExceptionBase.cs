using System;

namespace GALLANIX.Common.Types.Exceptions.Ping
{
    /// <summary>
    /// This exception exists as a way to capture 403, 404, and no-response type errors early on without
    /// using arbitrary message string checks. This is at the begining of litigating more explicit error
    /// checks for common errors and dealing with them in a graceful way, where possible. In addition, it
    /// can serve as a springboard for when actual steps are taken to remediate mailbox problems on a server
    /// side basis.
    /// </summary>
    public abstract class PingExceptionBase : Exception
    {
        /// <summary>
        /// Abstract with protected constructors, so only the typed subclasses can be thrown;
        /// catching this base catches all four ping failures.
        /// </summary>
        protected PingExceptionBase()
        {
        }


        protected PingExceptionBase(string message) : base(message)
        {
        }


        protected PingExceptionBase(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
