/*
 * Exception whose message reports how many destination messages a final sync would delete out of
 * the total.
 */
using System;
namespace GALLANIX.Common.Types.Exceptions
{
    public class DeltaTooLargeException : Exception
    {
        const string DefaultMessage = "Final sync will delete more than 10 percent of total messages in destination therefore raising alert. {0} message out of {1} would have been deleted";
        
        public int DeleteMessagesCount { get; set; }
        public int TotalMessagesCount { get; set; }

        /// <summary>
        /// Leaves both counts at zero, and the message keeps its format placeholders unfilled.
        /// </summary>
        public DeltaTooLargeException()
            : base(DefaultMessage)
        {
        }

        /// <summary>
        /// For example, deleteCount 12 and totalCount 100 give a message ending "12 message out of
        /// 100 would have been deleted".
        /// </summary>
        public DeltaTooLargeException(int deleteCount, int totalCount)
            : base(string.Format(DefaultMessage, deleteCount, totalCount))
        {
            DeleteMessagesCount = deleteCount;
            TotalMessagesCount = totalCount;
        }
    }
}
