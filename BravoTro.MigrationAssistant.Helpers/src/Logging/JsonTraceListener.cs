using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;

using CV.GLL.Common.Logging;

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Posts each trace as one JSON object (time, level, source, event id, message and the log
    /// manager's context variables) to a log collector's address. One background thread posts the
    /// entries in turn; a post that fails is dropped, so logging never waits on or stops for the
    /// collector.
    /// </summary>
    public class JsonTraceListener : TraceListener
    {
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(
            typeof(Dictionary<string, string>), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
        private static readonly BlockingCollection<KeyValuePair<string, string>> Outbox = StartPosting();
        private readonly string _url;

        public JsonTraceListener(string logglyUrl)
        {
            _url = logglyUrl;
        }

        public override void Write(string message)
        {
            Post(TraceEventType.Information, null, 0, message);
        }

        public override void WriteLine(string message)
        {
            Post(TraceEventType.Information, null, 0, message);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                Post(eventType, source, id, message);
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            TraceEvent(eventCache, source, eventType, id, args == null ? format : string.Format(format, args));
        }

        private void Post(TraceEventType eventType, string source, int id, string message)
        {
            var entry = new Dictionary<string, string>(LogManager.ContextVariables);
            entry["timestamp"] = DateTime.UtcNow.ToString("o");
            entry["level"] = eventType.ToString();
            entry["source"] = source;
            entry["eventId"] = id.ToString();
            entry["message"] = message;

            string json;
            using (var stream = new MemoryStream())
            {
                Serializer.WriteObject(stream, entry);
                json = Encoding.UTF8.GetString(stream.ToArray());
            }

            // While the collector is slow and a thousand entries wait, new ones are dropped.
            Outbox.TryAdd(new KeyValuePair<string, string>(_url, json));
        }

        private static BlockingCollection<KeyValuePair<string, string>> StartPosting()
        {
            var outbox = new BlockingCollection<KeyValuePair<string, string>>(1000);
            new Thread(() =>
            {
                foreach (var entry in outbox.GetConsumingEnumerable())
                {
                    try
                    {
                        PostJsonHelper.CallPostMethod(entry.Value, entry.Key);
                    }
                    catch (Exception)
                    {
                        // The collector being away must not disturb the program.
                    }
                }
            }) { IsBackground = true, Name = "JsonTraceListener" }.Start();
            return outbox;
        }
    }
}
