/*
 * Exception reporting a source mailbox with no messages, keeping the mailbox address in Email.
 */
using System;

namespace GALLANIX.Common.Types.Exceptions
{
    public class ZeroMessagesInSourceException : Exception
    {
        const string DefaultMessage = "Zero messages were found in source mailbox {0}";

        public string Email { get; set; }

        /// <summary>
        /// Email stays null, and the message keeps its placeholder unfilled.
        /// </summary>
        public ZeroMessagesInSourceException()
            : base(DefaultMessage)
        {
        }

        public ZeroMessagesInSourceException(string email)
            : base(string.Format(DefaultMessage, email))
        {
            Email = email;
        }
    }
}
