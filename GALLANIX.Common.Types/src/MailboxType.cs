/*
 * Exchange mailbox kinds numbered from 772370000. There is no zero member, so default(MailboxType)
 * matches none of them.
 */
namespace GALLANIX.Common.Types {
    public enum MailboxType { //Exchange Mailbox Type            
            Individual = 772370000,
            Shared = 772370001,
            PublicFolder = 772370002,
            SharedResourceRoom = 772370003,
            SharedResourceEquipment = 772370004
    }
}
