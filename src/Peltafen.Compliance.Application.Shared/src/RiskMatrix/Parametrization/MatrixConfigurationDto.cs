/*
 * Stored matrix configuration with audit fields: name, target entity, the SetEntityIGR flag, four
 * RiskLevel values, documentation and the concepts as serialized text.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class MatrixConfigurationDto : FullAuditedEntityDto<long>
    {
        public string Name { get; set; }
        public MatrixTargetEntity TargetEntity { get; set; }
        public bool SetEntityIGR { get; set; }
        public int RiskLevel1 { get; set; }
        public int RiskLevel2 { get; set; }
        public int RiskLevel3 { get; set; }
        public int RiskLevel4 { get; set; }
        public string Documentation { get; set; }
        public string SerializedConcepts { get; set; }
    }
}
