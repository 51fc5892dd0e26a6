/*
 * Form payload for editing an action plan. It adds slots for a related control execution and risk
 * evaluation and the effectiveness options as name/value pairs.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPlanDeAccionEditDto
    {
        public RoPlanDeAccionDto PlanDeAccion { get; set; }
        public RoControlEjecucionDto ControlEjecucion { get; set; }
        public RoRiskMapEvaluationDto RiskEvaluation { get; set; }
        public NameValueDto[] Efectividades { get; set; }
    }
}
