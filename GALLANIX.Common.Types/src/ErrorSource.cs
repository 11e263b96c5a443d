/*
 * Says where an error arose: a source or destination connection or mailbox, a folder, or an item.
 */
namespace GALLANIX.Common.Types
{
    public enum ErrorSource
    {
        Unknown = 0,
        SourceConnection = 1,

        DestinationConnection = 2,

        SourceMailbox = 3,
        DestinationMailbox = 4,
        
        Folder = 5,
        Item = 6,
    }

}
