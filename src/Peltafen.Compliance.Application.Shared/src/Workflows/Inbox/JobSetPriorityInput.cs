/*
 * Sets a job's priority; [Required] cannot reject the enum, so an omitted one is 0.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class JobSetPriorityInput
    {
        [Required]
        public string JobId { get; set; }

        [Required]
        public JobPriority Priority { get; set; }
    }
}
