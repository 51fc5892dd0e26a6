namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The code of the criteria that raised the alert and the party its workflow was started for.
    /// </summary>
    public partial class SosAlertDto
    {
        public string CriteriaCode { get; set; }

        public SosAlertWorkflowPartyDto WorkflowParty { get; set; }
    }
}
