/*
 * Adds a Sorting string to paged input; MaxResultCount starts at 10, as in the base.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Dto
{
    public class PagedAndSortedInputDto : PagedInputDto, ISortedResultRequest
    {
        public string Sorting { get; set; }

        public PagedAndSortedInputDto()
        {
            MaxResultCount = 10;
        }
    }
}
