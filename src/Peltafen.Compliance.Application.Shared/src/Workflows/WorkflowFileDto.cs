/*
 * A workflow instance together with its jobs.
 */
namespace Peltafen.Compliance.Workflows
{
    public class WorkflowFileDto
    {
        public WorkflowInstanceDto Instance { get; set; }
        public JobDto[] Jobs { get; set; }
    }
}
