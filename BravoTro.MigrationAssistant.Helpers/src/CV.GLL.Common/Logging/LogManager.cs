using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;

namespace CV.GLL.Common.Logging
{
    /// <summary>
    /// Hands out named loggers. A logger writes each entry to the process-wide Trace listeners,
    /// under its assembly and name as the source; ContextVariables are facts of the session that
    /// listeners add to every entry.
    /// </summary>
    public static class LogManager
    {
        private static readonly ConcurrentDictionary<string, ILogger> Loggers = new ConcurrentDictionary<string, ILogger>();

        public static readonly ContextVariableDictionary ContextVariables = new ContextVariableDictionary();

        public static ILogger GetInstance(string assembly, string name)
        {
            return Loggers.GetOrAdd(assembly + "." + name, source => new TraceLogger(source));
        }

        private class TraceLogger : ILogger
        {
            private readonly string _source;

            public TraceLogger(string source)
            {
                _source = source;
            }

            public void Write(string message, TraceEventType eventType)
            {
                var eventCache = new TraceEventCache();
                foreach (var listener in Trace.Listeners.Cast<TraceListener>().ToArray())
                {
                    listener.TraceEvent(eventCache, _source, eventType, 0, message);
                }
            }
        }
    }

    /// <summary>
    /// Read by listeners on other threads; adding a name again replaces its value.
    /// </summary>
    public class ContextVariableDictionary : ConcurrentDictionary<string, string>
    {
        public void Add(string name, string value)
        {
            this[name] = value;
        }
    }
}
