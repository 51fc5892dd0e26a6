namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// An alert that a criteria evaluating to true calls for.
    /// </summary>
    public class SosIntendedAlertDto
    {
        public long CriteriaId { get; set; }
        public string CriteriaCode { get; set; }
    }
}
