/*
 * Wraps a risk map evaluation with the name/value option lists that a form offers for impact,
 * probability and residual risk adjustment.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoRiskEvaluationDto
    {
        public RoRiskMapEvaluationDto Evaluation { get; set; }
        public NameValueDto[] Impactos { get; set; }
        public NameValueDto[] Probabilidades { get; set; }
        public NameValueDto[] ValoresAjusteRiesgoResidual { get; set; }
    }
}
