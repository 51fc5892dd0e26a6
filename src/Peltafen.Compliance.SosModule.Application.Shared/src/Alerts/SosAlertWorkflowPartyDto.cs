namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The party an alert's workflow was started for: a customer (with its identification) or a
    /// user.
    /// </summary>
    public class SosAlertWorkflowPartyDto
    {
        public long Id { get; set; }
        public string Code { get; set; }
        public long? CustomerId { get; set; }
        public string CustomerIdentification { get; set; }
        public long? UserId { get; set; }
    }
}
