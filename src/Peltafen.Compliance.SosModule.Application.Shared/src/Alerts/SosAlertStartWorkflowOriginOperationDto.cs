using System;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// An operation that originated an alert, as shown with the alert's origin information.
    /// </summary>
    public class SosAlertStartWorkflowOriginOperationDto
    {
        public string OperationId { get; set; }
        public SosAlertOriginOperationKind OperationKind { get; set; }
        public string OperationNumber { get; set; }
        public DateTime? OperationDate { get; set; }
        public decimal? OperationAmount { get; set; }
        public string OperationCurrency { get; set; }
        public string OperationDescription { get; set; }
        public string ApplicationNumber { get; set; }
        public string CountryAccountOrigin { get; set; }
        public string CountryAccountDestination { get; set; }
    }
}
