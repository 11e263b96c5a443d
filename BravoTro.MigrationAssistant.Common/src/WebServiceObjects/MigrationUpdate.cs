using GALLANIX.Common.Types;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The state of a migration at one mark (initial, intermediate, final), sent to the service.
    /// </summary>
    public class MigrationUpdate
    {
        public string Text { get; set; }

        public migrationUpdateMarkEnum Mark { get; set; }

        public MigrationReport MigrationReport { get; set; }

        /// <summary>
        /// The detailed results as text, passwords masked.
        /// </summary>
        public string DetailedResults { get; set; }

        public MigrationUpdate(string text, migrationUpdateMarkEnum mark, MigrationReport migrationReport)
        {
            Text = text;
            Mark = mark;
            MigrationReport = migrationReport;
        }

        public MigrationUpdate(string text, migrationUpdateMarkEnum mark, MigrationReport migrationReport, DetailedResults detailedResults)
            : this(text, mark, migrationReport)
        {
            DetailedResults = detailedResults == null ? null : detailedResults.ToString(false);
        }
    }
}
