namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The party an intended alert's workflow is to be started for.
    /// </summary>
    public partial class SosAlertStartWorkflowDto
    {
        public SosAlertAddWorkflowPartyDto WorkflowPartyAlertAdd { get; set; }
    }
}
