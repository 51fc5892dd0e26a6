/*
 * Assigns a user to a choice target by id; [Required] cannot reject UserId, so 0 passes.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class TargetUserAssignment
    {
        [Required]
        public string TargetId { get; set; }

        [Required]
        public long UserId { get; set; }
    }
}
