namespace BravoTro.MigrationAssistant.Helpers.Logging
{
    /// <summary>
    /// Event ids of log entries, so that entries of one kind can be found in the logs.
    /// </summary>
    public static class LoggingEvents
    {
        public const int None = 0;
        public const int ReportingAPI_CallWebServiceGeneralException = 2500001;
        public const int ReportingAPI_CallWebServiceHandledException = 2500002;
    }
}
