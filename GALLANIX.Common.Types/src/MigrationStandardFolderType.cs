/*
 * Well-known mailbox folder kinds with implicit values, from Calendar at 0 to None at 40. Because
 * the values follow position, inserting or reordering members renumbers every member after the
 * change. Also, default(MigrationStandardFolderType) is Calendar, not None.
 */
namespace GALLANIX.Common.Types
{
    public enum MigrationStandardFolderType
    {
        Calendar,
        Contacts,
        DeletedItems,
        Drafts,
        Inbox,
        Journal,
        Notes,
        Outbox,
        SentItems,
        Tasks,
        MailboxRoot,
        PublicFoldersRoot,
        Root,
        JunkEmail,
        SearchFolders,
        VoiceMail,
        ArchiveDeletedItems,
        ArchiveMessageFolderRoot,
        ArchiveRecoverableItemsDeletions,
        ArchiveRecoverableItemsPurges,
        ArchiveRecoverableItemsRoot,
        ArchiveRecoverableItemsVersions,
        ArchiveRoot,
        RecoverableItemsDeletions,
        RecoverableItemsPurges,
        RecoverableItemsRoot,
        RecoverableItemsVersions,
        SyncIssues,
        Conflicts,
        LocalFailures,
        ServerFailures,
        RecipientCache,
        QuickContacts,
        ConversationHistory,
        AdminAuditLogs,
        ToDoSearch,
        MyContacts,
        Directory,
        IMContactList,
        PeopleConnect,
        /// <summary>
        /// None is the last member rather than zero, so it must always be assigned explicitly.
        /// </summary>
        None
    }
}
