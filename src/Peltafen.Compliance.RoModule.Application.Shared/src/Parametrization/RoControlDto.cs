/*
 * Describes a control. It has full audit fields (creation, modification and soft deletion) from
 * FullAuditedEntityDto, a responsible unit, classification types, a frequency and an execution
 * state. It also carries its workflow definition, a count of associated risks and an array of
 * executions.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoControlDto : FullAuditedEntityDto<string> // Id
    {
        public string Name { get; set; }
        public string Documentation { get; set; }
        public long? ResponsibleOUId { get; set; } // external
        public long? TipoMitiganteId { get; set; } // external
        public long? TipoMotivoFactorId { get; set; } // external
        public int? Frecuencia { get; set; }
        public RoControlEjecucionState EjecucionState { get; set; }
        public OrganizationUnitDto ResponsibleOU { get; set; } // external
        public DescriptiveDto TipoMitigante { get; set; } // external
        public DescriptiveDto TipoMotivoFactor { get; set; } // external
        /// <summary>
        /// A count only. The risk links themselves are sent through
        /// RoControlEditInput.RelatedRisks.
        /// </summary>
        public int AssociatedRiskCount { get; set; } // external
        public string WorkflowDefinitionId { get; set; }
        public RoControlEjecucionDto[] LastExecutions { get; set; }
    }
}
