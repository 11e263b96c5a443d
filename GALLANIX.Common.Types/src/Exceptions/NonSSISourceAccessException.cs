/*
 * Exception that always wraps an inner cause together with a message.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions {
    public class NonSSISourceAccessException : Exception {
        public NonSSISourceAccessException(string msg, Exception ex)
            : base(msg, ex) {
        }
    }
}
