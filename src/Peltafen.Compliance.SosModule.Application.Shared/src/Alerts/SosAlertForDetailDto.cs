namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// A row of the tenant's alert list (GetListForTenantAsync) with the code of the criteria that
    /// raised the alert and the party its workflow was started for.
    /// </summary>
    public class SosAlertForDetailDto : SosAlertListDto
    {
        public string CriteriaCode { get; set; }

        public SosAlertWorkflowPartyDto WorkflowParty { get; set; }
    }
}
