using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// A page of the tenant's alerts, optionally of one qualification; newest first unless
    /// sorted otherwise.
    /// </summary>
    public class AlertListInput : PagedAndSortedInputDto
    {
        public SosAlertQualification? AlertStatus { get; set; }
    }
}
