/*
 * Names the workflow definition to approve; WorkflowId is required.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionApprovalEditInput
    {
        [Required]
        public string WorkflowId { get; set; }
    }
}
