namespace Peltafen.Compliance.IO
{
    /// <summary>
    /// The status of a workflow instance: IsClosure once it is closed. A keyless query over
    /// Workflows.WorkflowInstance (ComplianceDbContext.SosAlertList.cs); Id and WorkflowId are the
    /// instance's id.
    /// </summary>
    public class IOWorkflowStatus
    {
        public string Id { get; set; }

        public int TenantId { get; set; }

        public string WorkflowId { get; set; }

        public bool IsClosure { get; set; }
    }
}
