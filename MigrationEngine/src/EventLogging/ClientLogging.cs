namespace EventLogging
{
    /// <summary>
    /// Base event ids of the client's log entries; callers add their own offset (the engine's
    /// entries are 2000xxx).
    /// </summary>
    public static class ClientLogging
    {
        public const int CLIENT_REDEMPTION_ENGINE = 2000000;
    }
}
