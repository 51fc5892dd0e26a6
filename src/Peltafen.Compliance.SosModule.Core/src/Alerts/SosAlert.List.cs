using System;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The alert's follow-up, level, forcing, validation and workflow continuation data that the
    /// alert list (SosAlertApplicationService.GetAlertsForList) filters on and shows.
    /// </summary>
    public partial class SosAlert
    {
        /// <summary>
        /// The root alert of a follow-up alert; null for a root alert.
        /// </summary>
        public long? OriginalSosAlertId { get; set; }

        public int? Level { get; set; }

        public bool IsForzable { get; set; }

        public int? ForzajeState { get; set; }

        public bool WorkflowContinued { get; set; }

        public bool WorkflowContinuedStarted { get; set; }

        public int? ValidationState { get; set; }

        public DateTime? ValidationDate { get; set; }

        public long? ValidationReportId { get; set; }

        public string ChangedInformationJson { get; set; }
    }
}
