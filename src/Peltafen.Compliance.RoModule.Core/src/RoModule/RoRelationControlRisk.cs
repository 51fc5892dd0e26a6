using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Relates a control to a risk map node it mitigates.
    /// </summary>
    [Table("RelationControlRisk", Schema = Consts.SchemaName)]
    public class RoRelationControlRisk : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string ControlId { get; set; }

        [Required]
        [MaxLength(50)]
        public string RiskId { get; set; }
    }
}
