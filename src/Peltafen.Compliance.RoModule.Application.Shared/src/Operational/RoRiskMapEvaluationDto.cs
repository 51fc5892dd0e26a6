/*
 * Carries one evaluation of a risk map node: who created it and who it is assigned to, planned and
 * actual dates, the evaluator, the scores and the mitigation strategy. It also links to a workflow
 * instance and to action plans. Long texts live in separate records: each *Id string names one,
 * and the same-named property holds its content when loaded. The previous and next ids point to
 * other evaluations, so a sequence can be walked in both directions.
 */
using System;
using System.Collections.Generic;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.RoModule.Parametrization;
using Peltafen.Compliance.RoModule.Universal;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoRiskMapEvaluationDto : EntityDto<string> // Id
    {
        public string RiskNodeId { get; set; } // external
        public string PrevEvaluationId { get; set; } // external (self-reference)
        public string NextEvaluationId { get; set; } // external (self-reference)
        public DateTime CreatedOnUtc { get; set; }
        public long CreatedByUserId { get; set; } // external
        public long? AsignadoOUId { get; set; } // external
        public long? AsignadoUserId { get; set; } // external
        public string NotaPlanificacionId { get; set; } // internal -> RoClobDataDto
        public DateTime? FechaInicioProgramada { get; set; }
        public DateTime? FechaFinalProgramada { get; set; }
        /// <summary>
        /// The date, evaluator and scores below are nullable. Readers must handle an evaluation
        /// that has none of them set.
        /// </summary>
        public DateTime? FechaEvaluacionUtc { get; set; }
        public long? EvaluadorUserId { get; set; } // external
        public string ComentarioEvaluacionId { get; set; } // internal -> RoClobDataDto
        public int? Impacto { get; set; }
        public int? Probabilidad { get; set; }
        public int? RiesgoInherente { get; set; }
        public int? AjusteRiesgoResidual { get; set; }
        /// <summary>
        /// A decimal, unlike the integer scores, so it may carry a fractional value.
        /// </summary>
        public decimal? RiesgoResidual { get; set; }
        /// <summary>
        /// These three text links are marked optional and may be null.
        /// </summary>
        public string DetalleMitigacionId { get; set; } // internal (optional) -> RoClobDataDto
        public string DetalleControlesId { get; set; } // internal (optional) -> RoClobDataDto
        public bool? RiesgoPorNoSegregacion { get; set; }
        public string DetalleRiesgoPorNoSegregacionId { get; set; } // internal (optional) -> RoClobDataDto
        /// <summary>
        /// A non-nullable enum, so an evaluation with no scores still reports the enum's default
        /// value.
        /// </summary>
        public RoRiskMitigationStrategy EstrategiaDeMitigacion { get; set; }
        public string WorkflowInstanceId { get; set; } // external -> Workflow
        public string OutPlanDeAccionId { get; set; } // internal -> RoPlanDeAccion
        public string InPlanDeAccionId { get; set; } // internal -> RoPlanDeAccion
        public RoRiskMapDto RiskNode { get; set; } // external -> RoRiskMap
        public UserListDto CreatedByUser { get; set; } // external
        public OrganizationUnitDto AsignadoOU { get; set; } // external
        public UserListDto AsignadoUser { get; set; } // external
        public UserListDto EvaluadorUser { get; set; } // external
        public RoClobDataDto NotaPlanificacion { get; set; } // internal
        public RoClobDataDto ComentarioEvaluacion { get; set; } // internal
        public RoClobDataDto DetalleMitigacion { get; set; } // internal
        public RoClobDataDto DetalleControles { get; set; } // internal
        public RoClobDataDto DetalleRiesgoPorNoSegregacion { get; set; } // internal
        public ICollection<RoRiskMapEvaluationSystemLogDto> SystemLogs { get; set; } // internal
    }
}
