/*
 * Request to schedule an evaluation of a risk. It has the same shape as the control execution
 * request, with RiskId in place of ControlId.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoCreateRiskEvaluationEditInput : IShouldNormalize
    {
        [Required]
        public string RiskId { get; set; }
        public long? AsignadoOUId { get; set; }
        public long? AsignadoUserId { get; set; }
        public string NotaPlanificacion { get; set; }
        public DateTime? FechaInicioProgramada { get; set; }
        public DateTime? FechaFinalProgramada { get; set; }

        /// <summary>
        /// Trims NotaPlanificacion when IsPresent holds and otherwise sets it to null. The dates
        /// and assignee ids are left as sent.
        /// </summary>
        public void Normalize()
        {
            NotaPlanificacion = NotaPlanificacion.IsPresent() ? NotaPlanificacion.Trim() : null;
        }
    }
}
