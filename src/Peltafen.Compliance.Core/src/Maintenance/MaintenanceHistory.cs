using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.Maintenance
{
    /// <summary>
    /// One maintenance process requested by the host for a tenant: which process, why, the
    /// execution that runs it and its state.
    /// </summary>
    [Table("MaintenanceHistory", Schema = "Maintenance")]
    public class MaintenanceHistory : CreationAuditedEntity<long>
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string ProcessIdentifier { get; set; }

        [MaxLength(1024)]
        public string Reason { get; set; }

        [MaxLength(256)]
        public string ExecutionId { get; set; }

        public ProcessState ProcessState { get; set; }
    }
}
