/*
 * Input for the first action plan step: the plan key and a required execution comment. Normalize
 * trims the comment, or sets it to null when IsPresent is false.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPlanDeAccionStep1EditInput : IShouldNormalize
    {
        [Required]
        public string PlanDeAccionId { get; set; }
        [Required]
        public string ExecutionComment { get; set; }

        public void Normalize()
        {
            ExecutionComment = ExecutionComment.IsPresent() ? ExecutionComment.Trim() : null;
        }
    }
}
