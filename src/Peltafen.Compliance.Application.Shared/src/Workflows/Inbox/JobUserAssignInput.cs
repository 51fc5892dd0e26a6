/*
 * Assigns a job to a user; UserId is nullable and optional.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class JobUserAssignInput
    {
        [Required]
        public string JobId { get; set; }

        public long? UserId { get; set; }
    }
}
