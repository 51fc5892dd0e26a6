namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Marks an alert as unusual and names the origin operations (of one kind) to take out of the
    /// statistics; the opinion may be appended to the alert's own opinion.
    /// </summary>
    public class SosMarkAlertAsUnusualInput
    {
        public long AlertId { get; set; }

        public string OperationKind { get; set; }

        public string[] OperationIds { get; set; }

        public string Opinion { get; set; }

        public bool AppendOpinionToAlertOpinion { get; set; }
    }
}
