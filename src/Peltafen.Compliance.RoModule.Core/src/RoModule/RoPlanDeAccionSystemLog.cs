using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// One system event on an action plan, with its creator and creation time filled in by the ABP
    /// auditing base.
    /// </summary>
    [Table("PlanDeAccionSystemLog", Schema = Consts.SchemaName)]
    public class RoPlanDeAccionSystemLog : CreationAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string PlanDeAccionId { get; set; }

        [Required]
        [MaxLength(2048)]
        public string LogData { get; set; }

        public User CreatorUser { get; set; }
    }
}
