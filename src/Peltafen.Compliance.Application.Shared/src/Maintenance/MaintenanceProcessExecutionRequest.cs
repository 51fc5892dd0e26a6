namespace Peltafen.Compliance.Maintenance
{
    /// <summary>
    /// A request to run one maintenance process for one tenant.
    /// </summary>
    public class MaintenanceProcessExecutionRequest
    {
        public int? TenantId { get; set; }

        public string ProcessIdentifier { get; set; }

        public string Reason { get; set; }
    }
}
