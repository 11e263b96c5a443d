// Stand-in for the enumerations of the Redemption COM library that the engine names: only the
// values its callers use, plus the one each kind needs for the plain case (fkGeneric, olOnline).
namespace Redemption
{
    public enum TxStoreKind
    {
        skUnknown,
        skPstAnsi,
        skPstUnicode,
        skPrimaryExchangeMailbox,
        skDelegateExchangeMailbox,
        skPublicFolders,
        skBCM,
        skIMAP4,
        skHotmail,
        skEAS
    }

    public enum rdoAccountType
    {
        atOther,
        atExchange,
        atPOP3,
        atIMAP,
        atHTTP,
        atLDAP,
        atMAPI,
        atPST,
        atEAS
    }

    public enum rdoDefaultFolders
    {
        olFolderDeletedItems,
        olFolderSentMail,
        olFolderInbox,
        olFolderCalendar,
        olFolderContacts,
        olFolderJournal,
        olFolderNotes,
        olFolderTasks
    }

    public enum rdoExchangeConnectionMode
    {
        olDisconnected,
        olOnline,
        olCachedConnectedHeaders,
        olCachedConnectedDrizzle,
        olCachedConnectedFull
    }

    public enum rdoFolderKind
    {
        fkGeneric,
        fkSearch
    }

    public enum rdoItemType
    {
        olMailItem
    }

    /// <summary>Junk-mail filtering level; stored and copied as a number.</summary>
    public enum rdoJunkMailProtectionLevel
    {
    }

    /// <summary>
    /// Names of profile-section properties the engine reads through ProfMan. ProfMan cannot be
    /// activated here (see stubs/ProfMan), so the names carry no tag values.
    /// </summary>
    public enum MAPITags
    {
        PR_DISPLAY_NAME,
        PR_INTERNET_CONTENT_ID,
        PR_PROFILE_SERVER,
        PR_PROFILE_DISPLAYNAME_SET,
        PR_PROFILE_HOME_SERVER,
        PR_PROFILE_UNRESOLVED_NAME,
        PR_PROFILE_UNRESOLVED_SERVER,
        PR_ROH_PROXY_PRINCIPAL_NAME,
        PR_INTERNET_MIME_HEADERS,
        PR_ROH_PROXY_AUTH_SCHEME,
        PR_ROH_FLAGS,
        PR_INTERNET_CONVERSION_HINTS,
        PR_INTERNET_ADDRESS_CONVERSION,
        PR_MAX_RECEIVED_HEADERS,
        PR_RESOURCE_FLAGS,
        PR_PROFILE_OPEN_FLAGS,
        PR_PROFILE_TYPE
    }
}
