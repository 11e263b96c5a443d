using System;

namespace MigrationEngine
{
    /// <summary>
    /// Used to pass information to the IMigrationEngine.UpdateEvent event
    /// </summary>
    [Serializable]
    public class UpdateArgs : EventArgs
    {
        public string CurrentTask { get; set; }
        public double PercentComplete { get; set; }
        /// <summary>
        /// Counts are doubles, matching PercentComplete. For the nullable flags, null means not
        /// set, which differs from an explicit false.
        /// </summary>
        public double CurrentTaskNumber { get; set; }
        public double TotalNumberOfTasks { get; set; }
        public bool? BringToFront { get; set; }
        
        /// <summary>
        /// Used to signify that the UpdateEvent does not need to be reported in the log file.
        /// </summary>
        public bool? NoLog { get; set; }
        public DateTime? LastUpdate { get; set; }
    }
}
