/*
 * Pages one control's execution records; ControlId is required and must be at least 1.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlRecordListInput : PagedInputDto
    {
        [Required]
        [Range(1, long.MaxValue)]
        public long ControlId { get; set; }
    }
}
