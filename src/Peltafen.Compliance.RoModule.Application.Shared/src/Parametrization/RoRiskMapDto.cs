/*
 * Describes one node of a risk map tree: its parent and root ids, kind, state, evaluation state,
 * responsible unit, scores, tendencies and attached evaluations. Path holds a list of other nodes.
 * RiskEvaluation and WorstChildEvaluation expand the matching ids, LastEvaluations holds an array
 * of evaluations, and Typifications lists the node's description links.
 */
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapDto : FullAuditedEntityDto<string> // Id
    {
        public string ParentId { get; set; } // internal
        public string RootId { get; set; } // internal
        public RoRiskMapNodeKind Kind { get; set; }
        public RoRiskMapNodeState State { get; set; }
        public RoRiskEvaluationState EvaluationState { get; set; }
        public string Name { get; set; }
        public long? ResponsibleOUId { get; set; } // external (optional)
        public string Notes { get; set; }
        /// <summary>
        /// DisableEvaluationReason sits beside this flag. Nothing in this type requires the reason
        /// when the flag is set.
        /// </summary>
        public bool DisableEvaluation { get; set; }
        public string DisableEvaluationReason { get; set; }
        public int? Impacto { get; set; }
        public int? Probabilidad { get; set; }
        public int? RiesgoInherente { get; set; }
        public int? AjusteRiesgoResidual { get; set; }
        public decimal? RiesgoResidual { get; set; }
        public bool? RiesgoPorNoSegregacion { get; set; }
        /// <summary>
        /// Nullable here, unlike in RoRiskMapEvaluationDto, so a node can report no strategy at
        /// all.
        /// </summary>
        public RoRiskMitigationStrategy? EstrategiaDeMitigacion { get; set; }
        public RoRiskMapNodeTendency? TendenciaRiesgoInherente { get; set; }
        public RoRiskMapNodeTendency? TendenciaRiesgoResidual { get; set; }
        public string WorkflowDefinitionId { get; set; }
        public string RiskEvaluationId { get; set; }
        public string WorstChildEvaluationId { get; set; }
        public OrganizationUnitDto ResponsibleOU { get; set; } // external
        public RoRiskMapDto[] Path { get; set; }
        public RoRiskMapEvaluationDto RiskEvaluation { get; set; }
        public RoRiskMapEvaluationDto WorstChildEvaluation { get; set; }
        public ICollection<RoRiskMapNodeTypificationDto> Typifications { get; set; }
        public RoRiskMapEvaluationDto[] LastEvaluations { get; set; }
    }
}
