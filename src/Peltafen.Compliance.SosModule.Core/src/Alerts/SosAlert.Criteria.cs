namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The criteria an alert was raised by and the party its workflow was started for
    /// (SosAlertApplicationService.TenantIntendedAlerts: GetListForTenantAsync, GetIntendedAlertsForTenantAsync).
    /// </summary>
    public partial class SosAlert
    {
        public long? DueCriteriaId { get; set; }

        public long? WorkflowPartyId { get; set; }

        public SosAlertCriteria DueCriteria { get; set; }

        public SosAlertWorkflowParty WorkflowParty { get; set; }
    }
}
