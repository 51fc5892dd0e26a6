/*
 * One concept row of an assessment, linked by AssessmentId and optionally by the Assessment
 * object, with its Index, Igr, Weight, Ponderacion, EvaluatedValue and a ResultIsDefault flag.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RiskMatrix.Operational
{
    public class RiskAssessmentConceptDto : CreationAuditedEntityDto<long>
    {
        public RiskAssessmentDto Assessment { get; set; }
        public string Name { get; set; }
        public int? Weight { get; set; }
        public string DataSetColumnName { get; set; }
        public long AssessmentId { get; set; }
        public int Index { get; set; }
        public int Igr { get; set; }
        public decimal Ponderacion { get; set; }
        public bool ResultIsDefault { get; set; }
        public string EvaluatedValue { get; set; }
    }
}
