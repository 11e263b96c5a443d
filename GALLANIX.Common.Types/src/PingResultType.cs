namespace GALLANIX.Common.Types {
    /// <summary>
    /// Starts at 772370000; zero is not defined, so an uninitialized value is not a result.
    /// </summary>
    public enum PingResultType {                                       // Ping status methods for Discovery Service
        UnknownError = 772370000,                      // Stub
        Success = 772370001,                           // Success
        InsufficientPermissions = 772370002,           // Satellite is unable to has insufficient permissions
        MissingResource = 772370003                    // Requested resource is (probably) missing
    }
}
