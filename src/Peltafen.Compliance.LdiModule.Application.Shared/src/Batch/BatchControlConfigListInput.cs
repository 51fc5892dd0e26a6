/*
 * Paged, filtered list request for batch control configurations.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlConfigListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public bool ShowDeletedItems { get; set; }

        public void Normalize()
        {
            // Blank sorting falls back to ordering by Name. The filter is trimmed, and a null
            // filter stays null.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Name";
            }

            Filter = Filter?.Trim();
        }
    }
}
