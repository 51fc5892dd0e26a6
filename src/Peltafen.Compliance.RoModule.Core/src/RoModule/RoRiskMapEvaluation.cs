/*
 * Stores one evaluation of a risk map node with what it records. That includes who created it and
 * when, the assignment to an organization unit or a user, a planned start and end, the evaluator,
 * the risk figures, long texts kept as RoClobData, and the workflow instance and action plans
 * around it. The node refers to evaluations through RoRiskMap.RiskEvaluationId and
 * WorstChildEvaluationId, and events go to SystemLogs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Organizations;
using Peltafen.Compliance.Authorization.Users;

namespace Peltafen.Compliance.RoModule
{
    /// <summary>
    /// One evaluation of a risk map node. The evaluations of a node form a chain through
    /// PrevEvaluationId and NextEvaluationId; the open one has no FechaEvaluacionUtc.
    /// </summary>
    [Table("RiskMapEvaluation", Schema = Consts.SchemaName)]
    public class RoRiskMapEvaluation : Entity<string>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string RiskNodeId { get; set; }

        /// <summary>
        /// PrevEvaluationId and NextEvaluationId have no navigation properties, so walking the
        /// chain takes one lookup per step.
        /// </summary>
        [MaxLength(50)]
        public string PrevEvaluationId { get; set; }

        [MaxLength(50)]
        public string NextEvaluationId { get; set; }

        /// <summary>
        /// Required and set explicitly, because this entity derives from plain Entity and gets no
        /// ABP auditing fields.
        /// </summary>
        [Required]
        public DateTime CreatedOnUtc { get; set; }

        [Required]
        public long CreatedByUserId { get; set; }

        /// <summary>
        /// Assignment can go to an organization unit, to a user, or to neither, since both ids are
        /// nullable.
        /// </summary>
        public long? AsignadoOUId { get; set; }

        public long? AsignadoUserId { get; set; }

        /// <summary>
        /// This and the other Id fields that name RoClobData rows are capped at 50 characters,
        /// while the texts themselves have no length limit.
        /// </summary>
        [MaxLength(50)]
        public string NotaPlanificacionId { get; set; }

        /// <summary>
        /// Both planned dates are optional, and nothing here requires the start to come before the
        /// end.
        /// </summary>
        public DateTime? FechaInicioProgramada { get; set; }

        public DateTime? FechaFinalProgramada { get; set; }

        public DateTime? FechaEvaluacionUtc { get; set; }

        /// <summary>
        /// EvaluadorUserId and ComentarioEvaluacionId are nullable, so an evaluation can be stored
        /// before anyone evaluates it.
        /// </summary>
        public long? EvaluadorUserId { get; set; }

        [MaxLength(50)]
        public string ComentarioEvaluacionId { get; set; }

        /// <summary>
        /// These figures match RoRiskMap's fields by name and type, including the decimal
        /// RiesgoResidual.
        /// </summary>
        public int? Impacto { get; set; }

        public int? Probabilidad { get; set; }

        public int? RiesgoInherente { get; set; }

        public int? AjusteRiesgoResidual { get; set; }

        public decimal? RiesgoResidual { get; set; }

        [MaxLength(50)]
        public string DetalleMitigacionId { get; set; }

        [MaxLength(50)]
        public string DetalleControlesId { get; set; }

        public bool? RiesgoPorNoSegregacion { get; set; }

        [MaxLength(50)]
        public string DetalleRiesgoPorNoSegregacionId { get; set; }

        /// <summary>
        /// Required here, while RoRiskMap's copy is nullable. Every evaluation stores a strategy,
        /// which is the enum's default if none is assigned.
        /// </summary>
        [Required]
        public RoRiskMitigationStrategy EstrategiaDeMitigacion { get; set; }

        [MaxLength(50)]
        public string WorkflowInstanceId { get; set; }

        /// <summary>
        /// The action plan launched when this evaluation was registered.
        /// </summary>
        [MaxLength(50)]
        public string OutPlanDeAccionId { get; set; }

        /// <summary>
        /// The action plan whose verification started this evaluation.
        /// </summary>
        [MaxLength(50)]
        public string InPlanDeAccionId { get; set; }

        #region FK

        /// <summary>
        /// Navigation for RiskNodeId, the node this evaluation belongs to.
        /// </summary>
        public RoRiskMap RiskNode { get; set; }

        public User CreatedByUser { get; set; }

        public OrganizationUnit AsignadoOU { get; set; }

        public User AsignadoUser { get; set; }

        public User EvaluadorUser { get; set; }

        public RoClobData NotaPlanificacion { get; set; }

        public RoClobData ComentarioEvaluacion { get; set; }

        public RoClobData DetalleMitigacion { get; set; }

        public RoClobData DetalleControles { get; set; }

        public RoClobData DetalleRiesgoPorNoSegregacion { get; set; }

        /// <summary>
        /// One RoRiskMapEvaluationSystemLog per event, linked by its EvaluationId.
        /// </summary>
        public ICollection<RoRiskMapEvaluationSystemLog> SystemLogs { get; set; }

        #endregion FK
    }
}
