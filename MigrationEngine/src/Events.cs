/*
 * Event argument types that report a migration error or the completion of a migration.
 */
using System;
using GALLANIX.Common.Types;

namespace MigrationEngine
{
    [Serializable]
    public class ErrorArgs : EventArgs
    {
        public Boolean Halting { get; set; } // Whether this error will stop migration
        public String FriendlyMessage { get; set; }
        /// <summary>
        /// Underlying exception; it stays null unless set, independent of FriendlyMessage.
        /// </summary>
        public Exception Error { get; set; }

        public ErrorArgs() { }
    }

    [Serializable]
    public class CompletedArgs : EventArgs
    {
        public Boolean Success { get; set; }
        /// <summary>
        /// Nullable, which gives a third, unset state besides true and false.
        /// </summary>
        public Nullable<Boolean> BringToFront { get; set; }
        public DetailedResults DetailedResults { get; set; }

        public CompletedArgs() { }
    }

    
}
