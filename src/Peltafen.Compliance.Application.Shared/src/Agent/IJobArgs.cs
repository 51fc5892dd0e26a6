/*
 * Describes the arguments a job carries: an execution id, the tenant, the user and a collection of
 * job arguments.
 */
using Abp;

namespace Peltafen.Compliance.Agent
{
    public interface IJobArgs
    {
        string ExecutionId { get; set; }
        int TenantId { get; set; }
        string TenantName { get; set; }
        UserIdentifier User { get; set; }

        JobArgCollection Args { get; set; }
    }
}
