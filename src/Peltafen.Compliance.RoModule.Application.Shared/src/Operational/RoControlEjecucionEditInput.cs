/*
 * Input for recording an execution's result: the execution key, a required comment, an
 * effectiveness rating and an optional new action plan.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoControlEjecucionEditInput : IShouldNormalize
    {
        [Required]
        public string ControlEjecucionId { get; set; }
        [Required]
        public string ComentarioEjecucion { get; set; }
        [Required]
        public RoEfectividad Efectividad { get; set; }
        public RoCreatePlanDeAccionEditInput PlanDeAccion { get; set; }

        /// <summary>
        /// If IsPresent holds for the comment, it is trimmed; otherwise it is replaced with null.
        /// ABP runs Normalize after annotation validation.
        /// </summary>
        public void Normalize()
        {
            ComentarioEjecucion = ComentarioEjecucion.IsPresent() ? ComentarioEjecucion.Trim() : null;
        }
    }
}
