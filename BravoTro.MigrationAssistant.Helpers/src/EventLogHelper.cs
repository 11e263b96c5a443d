using System;
using System.Diagnostics;
using System.Text;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// Reads the Windows event logs for the diagnostics that go with the uploaded logs.
    /// </summary>
    public static class EventLogHelper
    {
        /// <summary>
        /// Appends the newest entries of the named log (e.g. "Application"), newest first: time,
        /// type, source, event id and message.
        /// </summary>
        public static void GetRecentLogEvents(StringBuilder sb, string logName, int count)
        {
            using (var log = new EventLog(logName))
            {
                var entries = log.Entries;
                for (int i = entries.Count - 1; i >= 0 && i >= entries.Count - count; i--)
                {
                    EventLogEntry entry = entries[i];
                    sb.AppendLine(string.Format("{0:u} {1} {2} ({3}): {4}", entry.TimeGenerated.ToUniversalTime(), entry.EntryType, entry.Source, entry.InstanceId, entry.Message));
                }
            }
        }
    }
}
