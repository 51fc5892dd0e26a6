/*
 * Edit input for one choice target; only TargetStepId is required, so Id and ChoiceId may be
 * empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class ChoiceTargetEditInput
    {
        public string Id { get; set; }

        public string ChoiceId { get; set; }

        [Required]
        public string TargetStepId { get; set; }
    }
}
