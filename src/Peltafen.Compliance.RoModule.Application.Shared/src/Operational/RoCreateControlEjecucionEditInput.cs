/*
 * Request to schedule an execution of a control. It names an optional assignee unit or user, a
 * planning note and planned start and end dates.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoCreateControlEjecucionEditInput : IShouldNormalize
    {
        [Required]
        public string ControlId { get; set; }
        public long? AsignadoOUId { get; set; }
        public long? AsignadoUserId { get; set; }
        public string NotaPlanificacion { get; set; }
        public DateTime? FechaInicioProgramada { get; set; }
        public DateTime? FechaFinalProgramada { get; set; }

        /// <summary>
        /// Only NotaPlanificacion is normalized: it is trimmed when IsPresent holds, else set to
        /// null. The ids and dates pass through unchanged.
        /// </summary>
        public void Normalize()
        {
            NotaPlanificacion = NotaPlanificacion.IsPresent() ? NotaPlanificacion.Trim() : null;
        }
    }
}
