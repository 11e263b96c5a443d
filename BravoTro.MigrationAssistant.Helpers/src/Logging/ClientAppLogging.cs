/*
 * Forwards messages, with or without an exception, to LoggingHelper.Log and discards any exception
 * that call throws, so a logging failure never reaches the caller.
 */
using System;

namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    public class ClientAppLogging
    {
        public static void Log(string message, System.Diagnostics.TraceEventType eventType = System.Diagnostics.TraceEventType.Verbose, int eventId = 0)
        {
            try
            {
                // When the caller passes neither, the level defaults to Verbose and the event id
                // to 0.
                LoggingHelper.Log(message, eventType, eventId);
            }
            catch (Exception) { }
        }

        public static void Log(string message, Exception ex, System.Diagnostics.TraceEventType eventType = System.Diagnostics.TraceEventType.Verbose, int eventId = 0)
        {
            try
            {
                LoggingHelper.Log(message, ex, eventType, eventId);
            }
            catch (Exception) { }
        }
    }
}
