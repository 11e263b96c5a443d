namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Numeric values may be persisted, so append new protocols rather than renumbering.
    /// </summary>
    public enum EmailProtocol 
    {
        Unknown = 0,
        Pop = 1,
        Imap = 2,
        Webdav = 3,
        EWS = 4,
        ActiveSync = 5,
        GoogleApis = 6,
        FileSystem = 7,     // Either an import or file, not implemented
        MimeStream = 8
    }        
}
