/*
 * The sink a named logger writes each message through, with its severity.
 */
using System.Diagnostics;

namespace CV.GLL.Common.Logging
{
    public interface ILogger
    {
        void Write(string message, TraceEventType eventType);
    }
}
