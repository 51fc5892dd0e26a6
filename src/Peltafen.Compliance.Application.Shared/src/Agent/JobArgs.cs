using Abp;

namespace Peltafen.Compliance.Agent
{
    /// <summary>
    /// The arguments of an agent background job: who runs it, for which tenant, and its own
    /// named arguments.
    /// </summary>
    public class JobArgs : IJobArgs
    {
        public string ExecutionId { get; set; }

        public int TenantId { get; set; }

        public string TenantName { get; set; }

        public UserIdentifier User { get; set; }

        public JobArgCollection Args { get; set; }
    }
}
