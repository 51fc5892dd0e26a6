/*
 * Paged, sorted tenant list request with a text filter; Normalize defaults a blank Sorting to
 * "TenancyName" and trims the filter, leaving null as null.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Usage
{
    public class TenantWithLastUsageListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "TenancyName";
            }

            Filter = Filter?.Trim();
        }
    }
}
