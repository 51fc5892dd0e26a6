/*
 * Paging and filtering input for listing batch control configs. Normalize falls back to sorting by
 * the config Name and trims the filter.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlConfigListInput : PagedAndSortedInputDto, IShouldNormalize
{
    public string Filter { get; set; }
    public bool ShowDeletedItems { get; set; }

    public void Normalize()
    {
        if (string.IsNullOrWhiteSpace(Sorting))
        {
            Sorting = $"{nameof(CheckOneBatchControlConfigDto.Name)}";
        }

        // A null filter stays null rather than throwing.
        Filter = Filter?.Trim();
    }
}
