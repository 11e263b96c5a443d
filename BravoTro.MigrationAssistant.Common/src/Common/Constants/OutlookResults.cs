namespace BravoTro.MigrationAssistant.Common.Constants
{
    /// <summary>
    /// Event ids of log entries about the Outlook setup: autodiscovery, the inventory and the
    /// authorization by the service.
    /// </summary>
    public static class OutlookResults
    {
        public const int ADServer = 2400001;
        public const int ADValidateCredentialsByAutodiscovery = 2400002;
        public const int InventoryCompileFailure = 2400003;
        public const int HttpServerError = 2400004;
        public const int HttpUnableToObtainAuthorization = 2400005;
    }
}
