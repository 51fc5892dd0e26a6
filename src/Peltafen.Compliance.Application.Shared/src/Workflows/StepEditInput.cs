/*
 * Edit input for a workflow step; Id is optional, and the ids and name are limited to 50
 * characters.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Workflows
{
    public class StepEditInput : IShouldNormalize
    {
        [MaxLength(50)]
        public string Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string WorkflowId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        /// <summary>
        /// [Required] on the long, bool and enum members cannot fail, since value types always hold
        /// a value, so OUTratamientoId 0 passes.
        /// </summary>
        [Required]
        public long OUTratamientoId { get; set; }

        public int? DaysToExpiration { get; set; }

        [Required]
        public bool CanBePosponed { get; set; }

        public string Procedure { get; set; }

        [Required]
        public JobAssignOption AssignOption { get; set; }

        [Required]
        public JobPriority JobPriority { get; set; }

        public void Normalize()
        {
            // Trimming comes after validation, so the 50-character limit counts spaces.
            Name = Name.Trim();
        }
    }
}
