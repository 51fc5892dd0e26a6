using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// Paging input for search configurations. An empty sort falls back to name.
    /// </summary>
    public class SearchConfigurationListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Name";
            }

            Filter = Filter?.Trim();
        }
    }
}
