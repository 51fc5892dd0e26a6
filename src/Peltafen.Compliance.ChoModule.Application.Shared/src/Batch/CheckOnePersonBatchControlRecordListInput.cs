/*
 * Paging input for the person entries of one control record. Normalize trims the filter and, when
 * no sort is given, orders rows newest first by CreatedOnUtc.
 */
using Abp.Runtime.Validation;
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.Dto;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOnePersonBatchControlRecordListInput : PagedAndSortedInputDto, IShouldNormalize
{
    [Required] public long RecordControlId { get; set; }

    public string Filter { get; set; }

    public void Normalize()
    {
        Filter = Filter?.Trim();

        if (string.IsNullOrWhiteSpace(Sorting))
        {
            Sorting = "CreatedOnUtc desc";
        }
    }
}
