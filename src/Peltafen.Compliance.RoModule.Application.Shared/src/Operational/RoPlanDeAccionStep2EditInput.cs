/*
 * Input for the second action plan step: the plan key, a required verification opinion and an
 * effectiveness rating. Normalize trims the opinion, or sets it to null when IsPresent is false.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPlanDeAccionStep2EditInput : IShouldNormalize
    {
        [Required]
        public string PlanDeAccionId { get; set; }
        [Required]
        public string VerificationOpinion { get; set; }
        [Required]
        public RoPlanDeAccionEfectividad Efectividad { get; set; }

        public void Normalize()
        {
            VerificationOpinion = VerificationOpinion.IsPresent() ? VerificationOpinion.Trim() : null;
        }
    }
}
