/*
 * Records a failed mailbox ping as an exception that carries a PingResponseStatus. Every
 * constructor that takes an inner exception funnels into the (message, inner) constructor, which
 * classifies that inner exception through GetStatusFromEx. The other constructors leave the status
 * at Unknown. The status survives binary serialization through GetObjectData and the protected
 * constructor, which use the same key, and ToString puts it ahead of the base text.
 */
using System;
using System.Net;

namespace GALLANIX.Common.Types.Exceptions {

    [Serializable()]
    public class MailboxPingException : Exception {

        /// <summary>
        /// Outcome categories for a ping. They are serialized as int values, so renumbering them
        /// would change how stored exceptions read back.
        /// </summary>
        public enum PingResponseStatus {
            Unknown = 0,
            LoginFail = 1,
            Timeout = 2,
            BadConnection = 3,
            BadResource = 4,
            NotFound = 5,
            BadExchangeProtocol = 6,
            Unlicensed = 7,
            ImapDisabled = 8
        }
        public PingResponseStatus ResponseStatus { get; set; }

        public const string BaseErrorMessage = "Failed to ping mailbox";

        /// <summary>
        /// Chains to the message constructor, so the message is BaseErrorMessage and the status is
        /// Unknown.
        /// </summary>
        public MailboxPingException()
            : this(BaseErrorMessage) {

            ResponseStatus = PingResponseStatus.Unknown;
        }

        public MailboxPingException(Exception innerEx)
            : this(BaseErrorMessage, innerEx) {
        }

        /// <summary>
        /// uri must be non-null, because its AbsoluteUri is read while the message is built. The
        /// status stays Unknown.
        /// </summary>
        public MailboxPingException(EmailAddress addr, Uri uri)
            : this(string.Format("{0}\nAddress: {1}\nUri: {2}", BaseErrorMessage, addr, uri.AbsoluteUri)) {
        }

        /// <summary>
        /// innerEx is set as InnerException and the status is derived from it.
        /// </summary>
        public MailboxPingException(EmailAddress addr, Exception innerEx)
            : this(string.Format("{0}\nAddress: {1}", BaseErrorMessage, addr), innerEx) {
        }

        public MailboxPingException(EmailAddress addr, Uri uri, Exception innerEx)
            : this(string.Format("{0}\nAddress: {1}\nUri: {2}", BaseErrorMessage, addr, uri.AbsoluteUri), innerEx) {

        }

        /// <summary>
        /// The message lines come out as base text, Address, Uri, and then strMsg last, regardless
        /// of the parameter order.
        /// </summary>
        public MailboxPingException(string strMsg, EmailAddress addr, Uri uri, Exception innerEx)
            : this(string.Format("{0}\nAddress: {1}\nUri: {2}\nMessage: {3}", BaseErrorMessage, addr, uri.AbsoluteUri, strMsg), innerEx) {

        }


        public MailboxPingException(string errorMessage)
            : base(errorMessage) {

            ResponseStatus = PingResponseStatus.Unknown;
        }

        /// <summary>
        /// Restores the status from the "ResponseStatus" integer that GetObjectData writes; the key
        /// must match on both sides.
        /// </summary>
        protected MailboxPingException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) {

            this.ResponseStatus = (PingResponseStatus)info.GetInt32("ResponseStatus");
        }

        /// <summary>
        /// innerEx must be non-null, because classifying a non-web exception reads its Message.
        /// </summary>
        public MailboxPingException(string errorMessage, Exception innerEx)
            : base(errorMessage, innerEx) {

            this.ResponseStatus = this.GetStatusFromEx(innerEx);

        }

        /// <summary>
        /// The checks run in a fixed order and the first match wins. A WebException is judged only
        /// on its status and HTTP code, never on its message text. For example, a 401 or 403 gives
        /// LoginFail and a 504 gives Timeout, while a 500 falls through to Unknown. Any other
        /// exception is matched by case-sensitive substrings of its Message.
        /// </summary>
        private PingResponseStatus GetStatusFromEx(Exception ex) {
            if (ex is WebException) {
                var wEx = (WebException)ex;

                if (wEx.Status == WebExceptionStatus.Timeout) return PingResponseStatus.Timeout;

                if (wEx.Response != null) {
                    // Assumes an HTTP response; a response of any other WebResponse type would
                    // make this cast throw.
                    var response = (HttpWebResponse)wEx.Response;

                    if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.Unauthorized)
                        return PingResponseStatus.LoginFail;

                    if (response.StatusCode == HttpStatusCode.NotFound) return PingResponseStatus.NotFound;
                    if (response.StatusCode == HttpStatusCode.GatewayTimeout) return PingResponseStatus.Timeout;
                    if (response.StatusCode == HttpStatusCode.BadGateway) return PingResponseStatus.BadResource;
                }
            } else if (ex is BadHttpResourceException) {
                return PingResponseStatus.BadResource;
            } else if (ex.Message.Contains("Authentication failed") || ex.Message.Contains("Invalid credentials")
                || ex.Message.Contains("Received failed login response") || ex.Message.Contains("You could not be logged on")) {
                    return PingResponseStatus.LoginFail;
            } else if (ex.Message.Contains("IMAP access disabled for this account")) {
                return PingResponseStatus.ImapDisabled;
            } else if (ex.Message.Contains("IMAP support is NOT enabled")) {
                return PingResponseStatus.Unlicensed;
            } else if (ex.Message.Contains("Timeout waiting to read socket or accept connection") || ex.Message.Contains("Timed out waiting for incoming SSL/TLS messages")
                || ex.Message.Contains("Timeout getting IMAP server response")) {
                    return PingResponseStatus.Timeout;
            } else if (ex.Message.Contains("An existing connection was forcibly closed by the remote host")
                || ex.Message.Contains("timeout waiting for connect to complete") || ex.Message.Contains("Connection closed by server")
                || ex.Message.Contains("A connection attempt failed because the connected party did not properly respond after a period of time")
                || ex.Message.Contains("established connection failed because connected host has failed to respond")) {
                    return PingResponseStatus.BadConnection;
            } else if (ex.Message.Contains("Do not connect to Exchange with")) {
                return PingResponseStatus.BadExchangeProtocol;
            }

            return PingResponseStatus.Unknown;
        }

        /// <summary>
        /// Stores the status as an int before the base data, so the serialization constructor can
        /// read it back.
        /// </summary>
        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) {
            if (info == null) {
                throw new ArgumentNullException("info");
            }

            info.AddValue("ResponseStatus", (int)this.ResponseStatus);
            base.GetObjectData(info, context);
        }

        /// <summary>
        /// Puts the status name in front of the base text, which already includes the message, the
        /// inner exception and the stack trace.
        /// </summary>
        public override string ToString() {

            return string.Format("MailboxPingException - PingResponseStatus : '{0}', \nBase Exception : {1}", ResponseStatus, base.ToString());
        }
    }
}
