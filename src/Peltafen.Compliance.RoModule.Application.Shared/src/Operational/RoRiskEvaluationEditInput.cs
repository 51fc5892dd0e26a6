/*
 * Input for completing a risk evaluation. It carries three integer scores, free-text details, a
 * segregation flag and a mitigation strategy, plus an optional new action plan. Normalize cleans
 * the four text fields, each becoming null when IsPresent is false.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoRiskEvaluationEditInput : IShouldNormalize
    {
        [Required]
        public string EvaluationId { get; set; }
        [Required]
        public string ComentarioEvaluacion { get; set; }
        /// <summary>
        /// RoRiskEvaluationDto supplies the option lists for Impacto, Probabilidad and
        /// AjusteRiesgoResidual. This class places no range on the integers itself.
        /// </summary>
        [Required]
        public int Impacto { get; set; }
        [Required]
        public int Probabilidad { get; set; }
        [Required]
        public int AjusteRiesgoResidual { get; set; }
        public string DetalleMitigacion { get; set; }
        public string DetalleControles { get; set; }
        /// <summary>
        /// The flag is a plain bool, so it arrives as false when omitted. Its detail text is
        /// optional and separate from it.
        /// </summary>
        public bool RiesgoPorNoSegregacion { get; set; }
        public string DetalleRiesgoPorNoSegregacion { get; set; }
        [Required]
        public RoRiskMitigationStrategy EstrategiaDeMitigacion { get; set; }
        public RoCreatePlanDeAccionEditInput PlanDeAccion { get; set; }

        public void Normalize()
        {
            ComentarioEvaluacion = ComentarioEvaluacion.IsPresent() ? ComentarioEvaluacion.Trim() : null;
            DetalleMitigacion = DetalleMitigacion.IsPresent() ? DetalleMitigacion.Trim() : null;
            DetalleControles = DetalleControles.IsPresent() ? DetalleControles.Trim() : null;
            DetalleRiesgoPorNoSegregacion = DetalleRiesgoPorNoSegregacion.IsPresent() ? DetalleRiesgoPorNoSegregacion.TrimEnd() : null;
        }
    }
}
