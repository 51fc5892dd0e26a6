using Abp.Application.Services.Dto;

using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Dto
{
    /// <summary>
    /// Paging input with a free-text filter and no sorting.
    /// </summary>
    public class PagedAndFilteredInputDto : IPagedResultRequest, ILimitedResultRequest
    {
        /// <summary>
        /// Maximum result count should be set in the application layer and should not exceed this value.
        /// </summary>
        [Range(1, 1000)]
        public int MaxResultCount { get; set; }

        /// <summary>
        /// Skip count (beginning of the page).
        /// </summary>
        [Range(0, int.MaxValue)]
        public int SkipCount { get; set; }

        /// <summary>
        /// Passed through as given; nothing here trims it or turns blank into null.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gives the page size a default of 10, which is inside the 1 to 1000 range, so an input
        /// that omits it still passes validation.
        /// </summary>
        public PagedAndFilteredInputDto()
        {
            MaxResultCount = 10;
        }
    }
}
