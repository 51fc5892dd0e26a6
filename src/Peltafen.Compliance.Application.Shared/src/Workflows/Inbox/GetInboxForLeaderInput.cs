/*
 * Inbox input for a leader, adding a required State string.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class GetInboxForLeaderInput : GetInboxInput
    {
        [Required]
        public string State { get; set; }
    }
}
