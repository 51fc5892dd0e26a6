using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// Links a risk map node to a descriptive (a business unit or a risk category); Kind holds the
    /// descriptive's partition key.
    /// </summary>
    [Table("RiskMapNodeTypification", Schema = Consts.SchemaName)]
    public class RoRiskMapNodeTypification : FullAuditedEntity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string RiskNodeId { get; set; }

        [Required]
        public long DescriptionId { get; set; }

        [Required]
        public string Kind { get; set; }

        #region FK

        public Descriptive Description { get; set; }

        #endregion FK
    }
}
