using System;

namespace Peltafen.Compliance.IO
{
    /// <summary>
    /// A workflow as the Sos alert list reads it: one row per workflow instance (ParentId null,
    /// AggregateId the alert that started it) and one per job of an instance (ParentId the
    /// instance). WorkflowStatusId is the JobState of the job (of the instance's latest job on the
    /// instance row) and ResponsibleId its assigned user, else the user who took it. A keyless
    /// query over the Workflows tables (ComplianceDbContext.SosAlertList.cs).
    /// </summary>
    public class IOWorkflow
    {
        public string Id { get; set; }

        public int TenantId { get; set; }

        public string ParentId { get; set; }

        public int? WorkflowStatusId { get; set; }

        public long? ResponsibleId { get; set; }

        public long? AggregateId { get; set; }

        public DateTime CreatedOnUtc { get; set; }
    }
}
