/*
 * Paged, sorted input that also carries a free Filter string.
 */
namespace Peltafen.Compliance.Dto
{
    public class PagedSortedAndFilteredInputDto : PagedAndSortedInputDto
    {
        public string Filter { get; set; }
    }
}
