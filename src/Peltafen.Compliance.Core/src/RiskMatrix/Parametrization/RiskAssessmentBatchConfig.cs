using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// A batch of risk assessments: the matrix applied to the entities of a segment, and its
    /// optional schedule (JSON).
    /// </summary>
    [Table("RiskAssessmentBatchConfig", Schema = "RM")]
    public class RiskAssessmentBatchConfig : FullAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public long MatrixId { get; set; }

        [ForeignKey(nameof(MatrixId))]
        public MatrixConfiguration Matrix { get; set; }

        [Required]
        [MaxLength(128)]
        public string SegmentName { get; set; }

        public bool ModifiedEntitiesOnly { get; set; }

        public bool NotRegisterIfEqualsToLast { get; set; }

        public string SerializedScheduleConfiguration { get; set; }
    }
}
