/*
 * Input to forward a job: a required id and comment, an optional choice, and user assignments per
 * target.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class ForwardWorkflow
    {
        [Required]
        public string JobId { get; set; }

        [Required]
        public string Comment { get; set; }

        public string ChoiceId { get; set; }

        public TargetUserAssignment[] UserAssignment { get; set; }
    }
}
