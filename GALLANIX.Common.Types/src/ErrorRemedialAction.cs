/*
 * Describes what to do after an error: an action, a named configuration to retry with and a delay.
 * The constructors differ only in their defaults, and ToString renders a readable label for each
 * action.
 */
using System;

namespace GALLANIX.Common.Types
{
    public class ErrorRemedialAction
    {
        public RemedialAction Action { get; set; }
        public NamedConfiguration RetryConfig { get; set; }
        public TimeSpan RetryTime { get; set; }

        public ErrorRemedialAction()
        {
            Action = RemedialAction.Unknown;
            RetryConfig = NamedConfiguration.Default;
            RetryTime = TimeSpan.FromDays(365 * 100);   // about 100 years: essentially forever
        }
        public ErrorRemedialAction(RemedialAction action)
        {
            Action = action;
            RetryConfig = NamedConfiguration.Default;
            // A one-minute delay, which ToString shows as about 0.0167 hours.
            RetryTime = new TimeSpan(0, 1, 0);
        }
        public ErrorRemedialAction(RemedialAction action, NamedConfiguration retryConfig, TimeSpan retryTime)
        {
            Action = action;
            RetryConfig = retryConfig;
            RetryTime = retryTime;
        }

        public override string ToString()
        {
            switch (Action)
            {
                case RemedialAction.None:
                    return String.Format("None");

                case RemedialAction.Unknown:
                    return String.Format("Unknown");

                case RemedialAction.Retry:
                    // TotalHours is fractional, so a 90-minute delay reads "in 1.5 hours".
                    // RetryConfig prints as its enum name.
                    return String.Format("Retry with {0} in {1} hours", RetryConfig, RetryTime.TotalHours);

                case RemedialAction.CreateMigrationTask:
                    return String.Format("Create Migration Task");

                case RemedialAction.CreatePartnerAlert:
                    return String.Format("Create Partner Alert");

                // Any other RemedialAction value lands here.
                default:
                    return String.Format("default Remedial Action");
            }
        }

    }
}
