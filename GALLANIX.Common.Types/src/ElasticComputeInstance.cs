/*
 * Serializable record of one compute deployment's lifecycle: its subscription, service and
 * deployment identity, then its launch and termination steps. Each nullable timestamp stays null
 * until its step happens, and the bool flags start false.
 */
using System;

namespace GALLANIX.Common.Types
{
    [Serializable]
    public class ElasticComputeInstance
    {
        public int ElasticComputeInstanceId { get; set; }

        public string SubscriptionName { get; set; }
        public Guid SubscriptionId { get; set; }

        public string ServiceName { get; set; }
        public string ServiceLabel { get; set; }
        public string ServiceLocation { get; set; }

        public string DeploymentName { get; set; }
        public string DeploymentLabel { get; set; }

        public DateTime? LaunchStarted { get; set; }
        public DateTime? LaunchCompleted { get; set; }
        public string DeploymentId { get; set; }

        public bool ReadyForTermination { get; set; }
        public DateTime? TerminationRequested { get; set; }
        public string TerminationRequestedBy { get; set; }

        public bool Terminated { get; set; }
        public DateTime? TerminationCompleted { get; set; }
    }
}
