/*
 * Pairs an email protocol with the URI of a mail host.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class MailSystemProfile
    {
        public EmailProtocol EmailProtocol { get; set; }
        public Uri MailHostUri { get; set; }

        /// <summary>
        /// Protocol starts as Unknown and the host URI as null.
        /// </summary>
        public MailSystemProfile()
        {
            EmailProtocol = EmailProtocol.Unknown;
        }

        public MailSystemProfile(EmailProtocol protocol, Uri host)
        {
            EmailProtocol = protocol;
            MailHostUri = host;
        }
    }
}
