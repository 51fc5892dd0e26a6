/*
 * Closed-job list input: a unit and a days window; [Required] cannot reject these value types, so
 * 0 passes.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class ClosedJobListInput
    {
        [Required]
        public long OrganizationUnitId { get; set; }

        [Required]
        public int DaysWindow { get; set; }
    }
}
