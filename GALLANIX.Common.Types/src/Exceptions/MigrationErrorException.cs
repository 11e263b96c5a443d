/*
 * Exception that carries untyped error context (profile, sender and resource) and a failure count
 * alongside the message and inner exception. Callers must cast the context objects back to their
 * real types themselves.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions {

    public class MigrationErrorException : Exception {
        public object ErrorProfile { get; set; }
        public object Sender { get; set; }
        public object Resource { get; set; }
        public int FailCount { get; set; }

        public MigrationErrorException(string strMsg, Exception InnerEx, object errorProfile, object sender, object resource, int iFailCount)
            : base(strMsg, InnerEx) {

            this.ErrorProfile = errorProfile;
            this.Sender = sender;
            this.Resource = resource;
            this.FailCount = iFailCount;
        }
    }
}
