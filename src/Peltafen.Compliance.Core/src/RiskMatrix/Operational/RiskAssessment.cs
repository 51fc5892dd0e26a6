using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    /// <summary>
    /// The result of one matrix applied to a customer or a supplier: the weighted total, the risk
    /// level (Igr) and the thresholds it was scored against. Assessments of one entity and matrix
    /// form a chain through PrevAssessmentId and NextAssessmentId; the current one has no next.
    /// </summary>
    [Table("RiskAssessment", Schema = "RM")]
    public class RiskAssessment : CreationAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        public long? PrevAssessmentId { get; set; }

        [ForeignKey(nameof(PrevAssessmentId))]
        public RiskAssessment PrevAssessment { get; set; }

        public long? NextAssessmentId { get; set; }

        public long PersonId { get; set; }

        public long? CustomerId { get; set; }

        public long? SupplierId { get; set; }

        public int Igr { get; set; }

        public decimal PonderacionTotal { get; set; }

        public long MatrixId { get; set; }

        public int RiskLevel1 { get; set; }

        public int RiskLevel2 { get; set; }

        public int RiskLevel3 { get; set; }

        public int RiskLevel4 { get; set; }

        [MaxLength(128)]
        public string BatchExecutionId { get; set; }

        public ICollection<RiskAssessmentConcept> Concepts { get; set; }
    }
}
