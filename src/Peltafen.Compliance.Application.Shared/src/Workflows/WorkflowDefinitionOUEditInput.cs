/*
 * Adds a unit to a workflow; [Required] cannot reject the long, so 0 passes.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionOUEditInput
    {
        [Required]
        public string WorkflowId { get; set; }

        [Required]
        public long OrganizationUnitId { get; set; }
    }
}
