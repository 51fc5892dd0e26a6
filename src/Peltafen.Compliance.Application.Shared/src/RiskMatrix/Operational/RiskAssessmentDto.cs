/*
 * One assessment of a person under a matrix, optionally tied to a customer or a supplier; it holds
 * the concept rows, the total Igr and PonderacionTotal, four RiskLevel values, the batch execution
 * id that produced it, and optional ids of the previous and next assessments.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    public class RiskAssessmentDto : CreationAuditedEntityDto<long>
    {
        public ICollection<RiskAssessmentConceptDto> Concepts { get; set; }
        public long? PrevAssessmentId { get; set; }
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
        public string BatchExecutionId { get; set; }
    }
}
