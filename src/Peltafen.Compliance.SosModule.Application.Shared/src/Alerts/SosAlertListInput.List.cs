/*
 * Holds the optional filters of SosAlertListInput, the input of both GetAlertsForList and
 * GetAllAlerts. Most of them come as Min/Max pairs for ranges. They use nullable value types, so
 * an unset bound stays null rather than becoming zero or false.
 */
using System;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The alert list's filters (SosAlert/GetAlertsForList); a null filter does not restrict.
    /// </summary>
    public partial class SosAlertListInput
    {
        public string AlertData { get; set; }
        public long? MinAlertNo { get; set; }
        public long? MaxAlertNo { get; set; }
        public long? ExplicitConfigurationId { get; set; }
        public long? CaseNumber { get; set; }
        /// <summary>
        /// Level sits beside MinLevel and MaxLevel, as WorkflowResponsibleId sits beside its own
        /// pair. A caller can therefore ask for an exact value or for a range.
        /// </summary>
        public int? Level { get; set; }
        public int? MinLevel { get; set; }
        public int? MaxLevel { get; set; }
        public SosAlertQualification? MinQualification { get; set; }
        public SosAlertQualification? MaxQualification { get; set; }
        public bool? IsForzable { get; set; }
        public int? WorkflowStatusId { get; set; }
        public int? MinWorkflowState { get; set; }
        public int? MaxWorkflowState { get; set; }
        public long? WorkflowResponsibleId { get; set; }
        public long? MinWorkflowResponsibleId { get; set; }
        public long? MaxWorkflowResponsibleId { get; set; }
        public PersonType? TypeOfPersonId { get; set; }
        public string DocumentNumber { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }
        /// <summary>
        /// Nullable bool: null keeps completed and uncompleted alerts alike, while true or false
        /// picks one side.
        /// </summary>
        public bool? IsCompleted { get; set; }
        public DateTime? MinCreationTime { get; set; }
        public DateTime? MaxCreationTime { get; set; }
        public DateTime? MinTreatedOn { get; set; }
        public DateTime? MaxTreatedOn { get; set; }

        /// <summary>
        /// When not empty, only these alerts are listed.
        /// </summary>
        public long[] FlaggedAlerts { get; set; } = Array.Empty<long>();
    }
}
