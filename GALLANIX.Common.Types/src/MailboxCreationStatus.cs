/*
 * Outcomes of creating a mailbox. The zero default is AlreadyExisted, not Unknown (which is 11),
 * so an unset value reads as an existing mailbox.
 */
namespace GALLANIX.Common.Types
{
    public enum MailboxCreationStatus 
    {
        AlreadyExisted = 0,

        NewlyCreated = 1,
        
        Skipped = 2,

        Error = 3,

        OutOfLicenses = 4,
        NonExistantOnDirSyncedAccount = 5,
        AddressInUseOnDirSyncedAccount = 6,

        PerformedCleanUpTryAgainIn15 = 7,

        CouldNotFindMailbox = 8,
        FoundResourceRoom = 9,

        MappedToADifferentDomain = 10,

        Unknown = 11
    }
}
