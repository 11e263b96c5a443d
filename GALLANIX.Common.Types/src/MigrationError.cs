/*
 * Record of one migration error: when it happened, how it is classified, the source and
 * destination address, user id and path involved, the object type and free-form details. ToString
 * flattens the record into one tab-separated line.
 */
using System;
using System.Linq;

namespace GALLANIX.Common.Types
{
    public class MigrationError
    {
        public DateTime TimeStamp { get; set; }

        public string ErrorName { get; set; }
        public int ItemCount { get; set; }

        public ErrorType          ErrType { get; set; }
        public ErrorPriority      Priority { get; set; }
        public ErrorLevel         Level { get; set; }
        public ErrorSource        Source { get; set; }
        public ErrorReason        Reason { get; set; }
        public ErrorReasonGroup   ReasonGroup { get; set; }
        public ErrorRemedialAction RemedialAction { get; set; }
        public string             ErrorProfile { get; set; }

        public EmailProtocol SourceProtocol { get; set; }
        public string        SourceAddress { get; set; }
        public string        SourceUserId { get; set; }
        public string        SourcePath { get; set; }

        public string        DestinationAddress { get; set; }
        public string        DestinationUserId { get; set; }
        public string        DestinationPath { get; set; }

        public MigrationObjectType             ObjectType { get; set; }
        public string[]            Details { get; set; }

        public MigrationError()
        {
        }

        /// <summary>
        /// Details come first, then seventeen fields in a fixed order. Priority and ItemCount are
        /// left out, null fields print as empty, and RemedialAction uses its own ToString. Details
        /// must be set, because String.Join throws on a null array; an empty array makes the line
        /// start with a tab.
        /// </summary>
        public override string ToString()
        {
            return String.Join("\t", Details) + "\t" +
                   String.Join("\t", new object[] { this.ErrorName, this.ErrType, this.Level, this.Reason, this.ReasonGroup, this.Source, this.SourceProtocol, this.SourceAddress, this.SourceUserId, this.SourcePath,
                this.DestinationAddress, this.DestinationUserId, this.DestinationPath, this.ObjectType, this.ErrorProfile, this.TimeStamp, this.RemedialAction });
        } //ToString()

    }

}
