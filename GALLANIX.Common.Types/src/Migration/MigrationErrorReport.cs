/*
 * Groups migration errors into one flat list plus five dictionaries, one for each level from item
 * to mailbox. Each dictionary maps a string key to its errors. All six properties start null, so
 * callers must create them before adding errors.
 */
using System.Collections.Generic;
using GALLANIX.Common.Types;

namespace GALLANIX.Common.Types.Migration
{
    public class MigrationErrorReport
    {
        public List<MigrationError> AllErrors { get; set; }
        public Dictionary<string, List<MigrationError>> ItemErrors { get; set; }
        public Dictionary<string, List<MigrationError>> BatchErrors { get; set; }
        public Dictionary<string, List<MigrationError>> FolderContentErrors { get; set; }
        public Dictionary<string, List<MigrationError>> FolderErrors { get; set; }
        public Dictionary<string, List<MigrationError>> MailboxErrors { get; set; }
    }
}
