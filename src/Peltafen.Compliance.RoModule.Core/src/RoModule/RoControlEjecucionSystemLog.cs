using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// One system event on a control execution, with its creator and creation time filled in by the ABP
    /// auditing base.
    /// </summary>
    [Table("ControlEjecucionSystemLog", Schema = Consts.SchemaName)]
    public class RoControlEjecucionSystemLog : CreationAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ControlEjecucionId { get; set; }

        [Required]
        [MaxLength(2048)]
        public string LogData { get; set; }

        public User CreatorUser { get; set; }
    }
}
