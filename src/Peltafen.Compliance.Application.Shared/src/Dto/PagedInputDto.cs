using Abp.Application.Services.Dto;

using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Dto
{
    /// <summary>
    /// Base paging input; ABP validates both ranges before the service method runs.
    /// </summary>
    public class PagedInputDto : IPagedResultRequest, ILimitedResultRequest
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
        /// A default of 10 keeps an omitted MaxResultCount inside the 1 to 1000 range; with the int
        /// default of 0 the input would fail validation.
        /// </summary>
        public PagedInputDto()
        {
            // With SkipCount 20 and this default, a query returns rows 21 to 30.
            MaxResultCount = 10;
        }
    }
}
