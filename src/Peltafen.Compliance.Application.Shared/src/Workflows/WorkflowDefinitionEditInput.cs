/*
 * Edit input for a workflow definition with a name of at most 50 characters and an optional Id;
 * Normalize uses ?. so a null Name stays null.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionEditInput : IShouldNormalize
    {
        [MaxLength(50)]
        public string Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        public void Normalize()
        {
            Name = Name?.Trim();
        }
    }
}
