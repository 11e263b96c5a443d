namespace Common.Constants
{
    /// <summary>
    /// MAPI flag values that the engine writes into profile sections and property bags
    /// (PR_ROH_PROXY_AUTH_SCHEME, PR_ROH_FLAGS, PR_PROFILE_CONFIG_FLAGS) or tests in
    /// PR_RESOURCE_FLAGS.
    /// </summary>
    public static class RedemptionPropertyTags
    {
        public const int STATUS_DEFAULT_STORE = 0x00000002;
        public const int STATUS_NO_DEFAULT_STORE = 0x00000040;
        public const int ROHFLAGS_USE_ROH = 0x00000001;
        public const int ROHFLAGS_SSL_ONLY = 0x00000002;
        public const int ROHFLAGS_MUTUAL_AUTH = 0x00000004;
        public const int ROHAUTH_BASIC = 0x00000001;
        public const int CONFIG_OST_CACHE_PRIVATE = 0x00000180;
    }

    /// <summary>
    /// MAPI flags for opening an address entry: the best access granted, and read from the
    /// server rather than from the offline address book.
    /// </summary>
    public static class ADDRESS_ENTRY
    {
        public const int MAPI_BEST_ACCESS = 0x00000010;
        public const int MAPI_NO_CACHE = 0x00000200;
    }
}
