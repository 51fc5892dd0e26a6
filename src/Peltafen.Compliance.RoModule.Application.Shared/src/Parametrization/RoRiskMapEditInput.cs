/*
 * Payload to save a risk map node. It mirrors RoRiskMapDto's scalar fields, with length limits on
 * the keys and name, and carries category and business unit selections as DescriptiveDto arrays.
 */
using Abp.Application.Services.Dto;
using Abp.Runtime.Validation;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule.Parametrization
{
    public class RoRiskMapEditInput
    {
        [MaxLength(50)]
        public string Id { get; set; }

        /// <summary>
        /// Required, so every node sent through this input must name a parent. RootId is not
        /// required.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string ParentId { get; set; }

        [MaxLength(50)]
        public string RootId { get; set; }

        [Required]
        public RoRiskMapNodeKind Kind { get; set; }

        [Required]
        public RoRiskMapNodeState State { get; set; }

        [Required]
        public RoRiskEvaluationState EvaluationState { get; set; }

        /// <summary>
        /// Allows up to 2048 characters, the same limit as RoCreateRiskMapInput.
        /// </summary>
        [Required]
        [MaxLength(2048)]
        public string Name { get; set; }

        public long? ResponsibleOUId { get; set; } // external (optional)
        public string Notes { get; set; }

        [Required]
        public bool DisableEvaluation { get; set; }
        public string DisableEvaluationReason { get; set; }
        /// <summary>
        /// All score and tendency fields are nullable, so a payload can send null for any of them.
        /// </summary>
        public int? Impacto { get; set; }
        public int? Probabilidad { get; set; }
        public int? RiesgoInherente { get; set; }
        public int? AjusteRiesgoResidual { get; set; }
        public decimal? RiesgoResidual { get; set; }
        public bool? RiesgoPorNoSegregacion { get; set; }
        public RoRiskMitigationStrategy? EstrategiaDeMitigacion { get; set; }
        public RoRiskMapNodeTendency? TendenciaRiesgoInherente { get; set; }
        public RoRiskMapNodeTendency? TendenciaRiesgoResidual { get; set; }

        [MaxLength(50)]
        public string WorkflowDefinitionId { get; set; }

        [MaxLength(50)]
        public string RiskEvaluationId { get; set; }

        [MaxLength(50)]
        public string WorstChildEvaluationId { get; set; }

        /// <summary>
        /// Use the same DescriptiveDto type as the BusinessUnits and Categories option lists in
        /// RoRiskMapNodeEditDto.
        /// </summary>
        public DescriptiveDto[] Categories { get; set; }
        public DescriptiveDto[] BusinessUnits { get; set; }
    }
}
