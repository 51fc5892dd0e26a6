namespace Peltafen.Compliance.Auditing
{
    /// <summary>
    /// The auditing stats services available, in dashboard order.
    /// </summary>
    public class AuditingHubDto
    {
        public AuditingStatsServiceInfo[] Services { get; set; }
    }
}
