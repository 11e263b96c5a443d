/*
 * Carries milestone event data: a message, an optional pass or fail result, a bring-to-front flag,
 * and an image path derived from the result.
 */
using System;

namespace MigrationEngine.Arguments
{
    /// <summary>
    /// Used to pass information to the IMigrationEngine.MilestoneEvent event
    /// </summary>
    [Serializable]
    public class MilestoneArgs : EventArgs
    {
        public string Message { get; set; }
        public bool? Passed { get; set; }
        public bool? BringToFront { get; set; }
        /// <summary>
        /// Null Passed gives the loader gif, false gives the cross and true gives the check image.
        /// </summary>
        public string PictureSrc
        {
            get
            {
                if (this.Passed.HasValue)
                {
                    if (this.Passed == false)
                        return "/MigrationUtility;component/Resources/cross.png";
                    
                    return "/MigrationUtility;component/Resources/check.png";
                }
                return "/MigrationUtility;component/Resources/loader.gif";
            }
        }
    }
}
