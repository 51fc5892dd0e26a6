/*
 * Request to open an action plan with a title, details, a responsible unit, an optional user and
 * an optional target date. RoControlEjecucionEditInput and RoRiskEvaluationEditInput embed it.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoCreatePlanDeAccionEditInput : IShouldNormalize
    {
        /// <summary>
        /// The 50-character limit is checked by validation, which ABP runs before Normalize trims
        /// the value.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string Title { get; set; }
        public string Details { get; set; }
        [Required]
        public long ResponsibleOUId { get; set; }
        public long? ResponsibleUserId { get; set; }
        public DateTime? EstimatedCompletionDate { get; set; }

        public void Normalize()
        {
            Title = Title.IsPresent() ? Title.Trim() : null;
            Details = Details.IsPresent() ? Details.Trim() : null;
        }
    }
}
