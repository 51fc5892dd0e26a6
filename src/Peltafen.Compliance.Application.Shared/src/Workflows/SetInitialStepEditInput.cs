/*
 * Sets a workflow's initial step; both ids are required and limited to 50 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class SetInitialStepEditInput
    {
        [Required]
        [MaxLength(50)]
        public string WorkflowId { get; set; }

        [Required]
        [MaxLength(50)]
        public string InitialStepId { get; set; }
    }
}
