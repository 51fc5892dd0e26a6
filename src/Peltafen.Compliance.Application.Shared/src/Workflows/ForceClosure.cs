/*
 * Request to force-close a workflow instance, checked at construction and read-only afterwards.
 */
using System;

namespace Peltafen.Compliance.Workflows
{
    public class ForceClosure
    {
        public ForceClosure(string instanceId, string forceClosureReason)
        {
            // Both arguments must be non-null and non-empty or ArgumentException is thrown; a
            // whitespace-only string still passes.
            if (string.IsNullOrEmpty(instanceId)) throw new ArgumentException("Argument instanceId is null or empty!");
            if (string.IsNullOrEmpty(forceClosureReason)) throw new ArgumentException("Argument forceClosureReason is null or empty!");

            InstanceId = instanceId;
            ForcedClosureReason = forceClosureReason;
        }

        public string InstanceId { get; private set; }
        public string ForcedClosureReason { get; private set; }
    }
}
