/*
 * Lists the kinds of server a mailbox may be on, with Unknown as the zero default.
 */
namespace GALLANIX.Common.Types
{
    public enum EmailServerType 
    {
        Unknown = 0,
        ActiveSync = 1,
        Pop = 2,
        Imap = 3,
        Exchange2003 = 4,
        Exchange2007 = 5,
        Exchange2010 = 6,
        Hotmail = 7
    }        
}
