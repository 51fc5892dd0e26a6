using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    /// <summary>
    /// The result of one matrix concept in an assessment: its risk level, its weighted share and
    /// the value that was evaluated (null when the concept fell back to its default level).
    /// </summary>
    [Table("RiskAssessmentConcept", Schema = "RM")]
    public class RiskAssessmentConcept : CreationAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        public long AssessmentId { get; set; }

        [ForeignKey(nameof(AssessmentId))]
        public RiskAssessment Assessment { get; set; }

        public int Index { get; set; }

        public int Igr { get; set; }

        public decimal Ponderacion { get; set; }

        public bool ResultIsDefault { get; set; }

        [MaxLength(512)]
        public string EvaluatedValue { get; set; }

        [MaxLength(256)]
        public string Name { get; set; }

        public int? Weight { get; set; }

        [MaxLength(256)]
        public string DataSetColumnName { get; set; }
    }
}
