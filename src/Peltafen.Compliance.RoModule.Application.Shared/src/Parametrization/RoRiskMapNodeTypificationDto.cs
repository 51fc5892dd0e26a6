/*
 * Links a risk map node to a description record. It keeps both the DescriptionId key and the
 * expanded Description, plus a Kind string and full audit fields.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.RoModule.Parametrization;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapNodeTypificationDto : FullAuditedEntityDto<long>
    {
        public DescriptiveDto Description { get; set; }
        public string RiskNodeId { get; set; }
        public long DescriptionId { get; set; }
        public string Kind { get; set; }
    }
}
