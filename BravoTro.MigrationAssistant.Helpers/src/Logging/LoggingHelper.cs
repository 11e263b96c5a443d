namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    using System;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Reflection;
    using System.Threading;

    using CV.GLL.Common.Logging;

    using BravoTro.MigrationAssistant.Common.Constants;

    /// <summary>
    /// Holds static, lazily created trace state shared by the whole process; nothing here takes a
    /// lock, so first use from two threads at once can build two listeners.
    /// </summary>
    public class LoggingHelper
    {
        public static TraceSource LoggingTS;
        public static string LogglyInputUrl = System.Configuration.ConfigurationManager.AppSettings["LogglyInputUrl"] ?? "https://logs-01.loggly.com/inputs/<LOGGLY_CUSTOMER_TOKEN>/tag/GarleRix";
        private static readonly ILogger LogSK;
        private static CircularTraceListener _serviceTraceListener;

        private static CircularTraceListener _appTraceListener;

        /// <summary>
        /// The second logger is named after this assembly and class, so its entries can be told
        /// apart from other callers of the same log manager.
        /// </summary>
        static LoggingHelper()
        {
            LogSK = CV.GLL.Common.Logging.LogManager.GetInstance(typeof(LoggingHelper).Assembly.GetName().Name, typeof(LoggingHelper).Name);
        }

        /// <summary>
        /// <para>Returns the ServiceTraceListener - a circular file listener for logging in the service, creating it if it doesn't exists.
        /// Gets the size of the file from the config file (same directory) - and uses 1024 KB otherwise.</para>
        /// </summary>
        public static CircularTraceListener ServiceTraceListener
        {
            get
            {
                // The listener is created once and cached; later calls return the same instance,
                // so the size limit is read from config only on first access.
                if (_serviceTraceListener == null)
                {
                    // only creates the directory, if it defines it:
                    if (!Directory.Exists(ApplicationConstants.LocalFiles.LogFileService.FilePath))
                    {
                        Directory.CreateDirectory(ApplicationConstants.LocalFiles.LogFileService.FilePath);
                    }

                    // A missing, non-numeric or out-of-range MaxLogFileSizeKB setting falls back
                    // to 1024 KB rather than failing listener creation.
                    int sizeMaxKB = GetMaxLogFileSizeKB();
                    _serviceTraceListener = new CircularTraceListener(ApplicationConstants.LocalFiles.LogFileService.FilePathAndName, "BravoTroTrace", sizeMaxKB);
                }
                return _serviceTraceListener;
            }
        }

        /// <summary>
        /// <para>Returns the AppTraceListener - a circular file listener for logging in the app, creating it if it doesn't exists.
        /// Gets the size of the file from the config file (same directory) - and uses 1024 KB otherwise.</para>
        /// </summary>
        public static CircularTraceListener AppTraceListener
        {
            get
            {
                // Same lazy creation as the service listener, but with the app log path, so app
                // and service write to separate circular files.
                if (_appTraceListener == null)
                {
                    // only creates the directory, if it defines it:
                    if (!Directory.Exists(ApplicationConstants.LocalFiles.LogFileApp.FilePath))
                    {
                        Directory.CreateDirectory(ApplicationConstants.LocalFiles.LogFileApp.FilePath);
                    }

                    int sizeMaxKB = GetMaxLogFileSizeKB();
                    _appTraceListener = new CircularTraceListener(ApplicationConstants.LocalFiles.LogFileApp.FilePathAndName, "BravoTroTrace", sizeMaxKB);
                }
                return _appTraceListener;
            }
        }

        /// <summary>
        /// Reads the size limit from the executing application's config; returns 1024 when the key
        /// is absent or int.Parse throws, so a value like "2MB" yields 1024.
        /// </summary>
        private static int GetMaxLogFileSizeKB()
        {
            try
            {
                var maxKBString = System.Configuration.ConfigurationManager.AppSettings["MaxLogFileSizeKB"];
                // AppSettings returns null for an absent key; checking first keeps int.Parse from
                // throwing on the normal no-setting case.
                if (maxKBString == null)
                {
                    return 1024;
                }
                return int.Parse(maxKBString, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 1024;
            }
        }

        /// <summary>
        /// Logs a simple message string.
        /// </summary>
        /// <param name="message">The message to log.</param>
        public static void Log(string message, TraceEventType eventType = TraceEventType.Verbose, int eventId = 0)
        {
            // Before SetupLogging runs there is no trace source, so messages go only to the second
            // logger below.
            if (LoggingTS != null)
            {
                // Each line carries a UTC timestamp to ten-millionths of a second and a thread id
                // padded to five digits, e.g. thread 7 prints as 00007.
                LoggingTS.TraceEvent(eventType, eventId, string.Format("[{0}] (Thread: {1:D5}) {2}", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss:fffffff"), Thread.CurrentThread.ManagedThreadId, message));
                // Flushing after every event keeps the file current if the process ends abruptly,
                // at the cost of one flush per message.
                LoggingTS.Flush();
            }
            LogSK.Write(message, eventType);
        }

        /// <summary>
        /// Logs a message followed by the complete exception.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="ex">The exception to log.</param>
        public static void Log(string message, Exception ex, TraceEventType eventType = TraceEventType.Error, int eventId = 0)
        {
            // A null exception throws here, because ToString is called on it before anything is
            // logged.
            Log(message + " " + ex.ToString(), eventType, eventId);
        }

        /// <summary>
        /// Safely logs an exception, even if the file can't be created or accessed.
        /// </summary>
        public static void LogSafe(string message, Exception ex, TraceEventType eventType = TraceEventType.Error, int eventId = 0)
        {
            // Any failure inside Log is caught so a logging problem never propagates to the
            // caller.
            try
            {
                Log(message + " " + ex.ToString(), eventType, eventId);
            }
            catch (Exception exp)
            {
                // in case the file updating has failed...
                try
                {
                    Log(string.Format("Log exception on event #{0}. {1}", eventId, exp), TraceEventType.Error, 0);
                }
                catch (Exception)
                {
                    // the message-only attempt below still runs
                }
                // The fallback logs only the message with a "###" marker, dropping the exception
                // text that may have caused the first failure.
                try
                {
                    Log(message + "###", eventType, eventId);
                }
                catch (Exception)
                {
                    // if it fails again, we at least have a log from previous step!
                }
            }
        }

        /// <summary>
        /// Must run before Log writes to a file; repeat calls reuse the trace source and skip a
        /// listener already attached, but each call adds another JSON listener and repeats the
        /// context variable Adds.
        /// </summary>
        public static void SetupLogging(ApplicationConstants.LocalFiles.LogFiles LogFileType)
        {
            // Initializes the trace source type and adds the listener...
            if (LoggingTS == null)
            {
                // SourceLevels.All passes every event type, so filtering, if any, is left to the
                // listeners.
                LoggingTS = new TraceSource("BravoTro", SourceLevels.All);
            }

            // Define type of log file...
            var listener = LogFileType == ApplicationConstants.LocalFiles.LogFiles.LogFileApp ? AppTraceListener : ServiceTraceListener;

            // Add listener to TraceSource...
            if (!LoggingTS.Listeners.Contains(listener))
            {
                LoggingTS.Listeners.Add(listener);
            }

            // Setup Loggly logging...
            var json = new JsonTraceListener(LogglyInputUrl);
            // This listener goes on the global Trace collection, not on LoggingTS, so it receives
            // only output written through Trace.
            Trace.Listeners.Add(json);

            CV.GLL.Common.Logging.LogManager.ContextVariables.Add("UserName", Environment.UserName);
            CV.GLL.Common.Logging.LogManager.ContextVariables.Add("MACAddresses", BravoTro.MigrationAssistant.Helpers.MachineHelper.ConcatenatedMACAddressList);
            CV.GLL.Common.Logging.LogManager.ContextVariables.Add("OSVersion", BravoTro.MigrationAssistant.Helpers.MachineHelper.CurrentOSString);
            CV.GLL.Common.Logging.LogManager.ContextVariables.Add("AppVersion", string.Format("Outlook Setup Assistant Version: {0} [{1:yyyy.MM.dd HH:mm}]", AppSettings.AppVersion, AppSettings.AppVersionDate));
        }

        /// <summary>
        /// Maps null to "undefined", true to "Yes" and false to "No" for readable log text.
        /// </summary>
        public static string NullableValueString(bool? variable)
        {
            return !variable.HasValue ? "undefined" : variable.Value ? "Yes" : "No";
        }
    }
}
