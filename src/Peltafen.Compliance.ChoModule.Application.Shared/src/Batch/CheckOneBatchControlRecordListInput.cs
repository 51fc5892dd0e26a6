/*
 * Paging input for one control's execution records. When no sort is given, Normalize orders rows
 * newest first by StartedOnUtc.
 */
using Abp.Runtime.Validation;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Dto;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlRecordListInput : PagedAndSortedInputDto, IShouldNormalize
{
    [Required] public long ControlId { get; set; }

    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Sorting))
        {
            Sorting = "StartedOnUtc desc";
        }
    }
}
