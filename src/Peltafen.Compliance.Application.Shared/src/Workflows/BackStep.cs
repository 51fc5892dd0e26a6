/*
 * Input naming a job and a comment; [Required] rejects null, empty or blank strings.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows
{
    public class BackStep
    {
        [Required]
        public string JobId { get; set; }

        [Required]
        public string Comment { get; set; }
    }
}
