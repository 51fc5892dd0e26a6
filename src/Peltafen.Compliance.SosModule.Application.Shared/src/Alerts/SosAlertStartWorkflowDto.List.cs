using System;
using System.Collections.Generic;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// An alert that can still start its workflow (SosAlert/GetAlertsWithMissingWorkflowFromUserIntended),
    /// with the open workflows of the alert and of its root alert (CurrentSosRelevantStates: Id and
    /// AggregatedName, "Incidencia" or "Alerta").
    /// </summary>
    public partial class SosAlertStartWorkflowDto
    {
        public SosAlertStartWorkflowDto()
        {
        }

        public IEnumerable<object> CurrentSosRelevantStates { get; set; }
        public long Id { get; set; }
        public long AlertNo { get; set; }
        public long? OriginalSosAlertId { get; set; }
        public int TenantId { get; set; }
        public long ExplicitConfigurationId { get; set; }
        public string ExplicitConfigurationName { get; set; }
        public string AlertData { get; set; }
        public int? Level { get; set; }
        public DateTime CreationTime { get; set; }
        public long? CreatorUserId { get; set; }
        public long? TreatedByUserId { get; set; }
        public DateTime? TreatedOnUtc { get; set; }
        public string WorkflowId { get; set; }
        public bool WorkflowContinued { get; set; }
    }
}
