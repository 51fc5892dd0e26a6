/*
 * Stores one node of a tenant's risk map tree under a string key, with full auditing. ParentId and
 * RootId place the node in the tree, and Kind, State and EvaluationState classify it. It carries
 * the same risk figures as RoRiskMapEvaluation. RiskEvaluationId and WorstChildEvaluationId point
 * into RoRiskMapEvaluation, and Typifications link the node to descriptives.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities.Auditing;
using Abp.Organizations;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// A node of a risk map. Top-level maps have "__root__" as ParentId and a null RootId.
    /// </summary>
    [Table("RiskMap", Schema = Consts.SchemaName)]
    public class RoRiskMap : FullAuditedEntity<string>
    {
        [Required]
        public int TenantId { get; set; }

        /// <summary>
        /// Has no navigation property and only holds an id string. Because it is required,
        /// top-level nodes store the marker instead of null.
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
        /// Name allows up to 2048 characters, well above the 256 allowed for a control's name.
        /// </summary>
        [Required]
        [MaxLength(2048)]
        public string Name { get; set; }

        public long? ResponsibleOUId { get; set; }

        public string Notes { get; set; }

        /// <summary>
        /// DisableEvaluation is required but DisableEvaluationReason is optional, so a node can be
        /// excluded without a stated reason.
        /// </summary>
        [Required]
        public bool DisableEvaluation { get; set; }

        public string DisableEvaluationReason { get; set; }

        /// <summary>
        /// All risk figures are nullable. RiesgoResidual alone is a decimal, so it can hold
        /// fractional values while the others are ints.
        /// </summary>
        public int? Impacto { get; set; }

        public int? Probabilidad { get; set; }

        public int? RiesgoInherente { get; set; }

        public int? AjusteRiesgoResidual { get; set; }

        public decimal? RiesgoResidual { get; set; }

        public bool? RiesgoPorNoSegregacion { get; set; }

        /// <summary>
        /// Nullable here but required on RoRiskMapEvaluation.
        /// </summary>
        public RoRiskMitigationStrategy? EstrategiaDeMitigacion { get; set; }

        /// <summary>
        /// Both tendency fields use RoRiskMapNodeTendency and may be null.
        /// </summary>
        public RoRiskMapNodeTendency? TendenciaRiesgoInherente { get; set; }

        public RoRiskMapNodeTendency? TendenciaRiesgoResidual { get; set; }

        [MaxLength(50)]
        public string WorkflowDefinitionId { get; set; }

        /// <summary>
        /// The node's current evaluation.
        /// </summary>
        [MaxLength(50)]
        public string RiskEvaluationId { get; set; }

        /// <summary>
        /// The evaluation of the child that this node's current evaluation was copied from.
        /// </summary>
        [MaxLength(50)]
        public string WorstChildEvaluationId { get; set; }

        #region FK

        public OrganizationUnit ResponsibleOU { get; set; }

        /// <summary>
        /// Navigation for RiskEvaluationId. RoRiskMapEvaluation.RiskNode points back, so the node
        /// and its evaluation reference each other.
        /// </summary>
        public RoRiskMapEvaluation RiskEvaluation { get; set; }

        public RoRiskMapEvaluation WorstChildEvaluation { get; set; }

        /// <summary>
        /// One row per linked descriptive, each tagged with that descriptive's Kind.
        /// </summary>
        public ICollection<RoRiskMapNodeTypification> Typifications { get; set; }

        #endregion FK
    }
}
