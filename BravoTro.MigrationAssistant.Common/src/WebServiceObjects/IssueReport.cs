using System.Collections.Generic;

using GALLANIX.Common.Types;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// Issues met on the PC under one title, sent to the service for the people who follow the
    /// migration. interventionLevel says how much action the report as a whole asks for.
    /// </summary>
    public class IssueReport
    {
        public string Title { get; set; }

        public InterventionLevelEnum interventionLevel { get; set; }

        /// <summary>
        /// Each issue's text and the action it asks for.
        /// </summary>
        public List<Association<string, InterventionLevelEnum>> Issues { get; private set; }

        public IssueReport(string title)
        {
            Title = title;
            Issues = new List<Association<string, InterventionLevelEnum>>();
        }

        /// <summary>
        /// Adds an issue that asks for the report's own intervention level.
        /// </summary>
        public void AddIssue(string issue)
        {
            AddIssue(issue, interventionLevel);
        }

        public void AddIssue(string issue, InterventionLevelEnum level)
        {
            Issues.Add(new Association<string, InterventionLevelEnum>(issue, level));
        }

        public bool HasIssues()
        {
            return Issues.Count > 0;
        }
    }
}
