/*
 * Contract for sending mail. Implementations are disposable, and cc, bcc and extra headers are
 * optional, defaulting to null.
 */
using System;
using System.Collections.Generic;

namespace GALLANIX.Common.Types
{
    public interface IMailer : IDisposable
    {
        void Send(string subject, string body, IEmailAddress from, IEnumerable<IEmailAddress> to, IEnumerable<IEmailAddress> cc = null, IEnumerable<IEmailAddress> bcc = null, IEnumerable<INameValue<string, string>> addtlHeaders = null);
    }
}
