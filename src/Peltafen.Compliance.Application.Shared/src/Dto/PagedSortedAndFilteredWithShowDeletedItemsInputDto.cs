/*
 * Adds a ShowDeletedItems flag, false by default, to filtered paged input.
 */
namespace Peltafen.Compliance.Dto
{
    public class PagedSortedAndFilteredWithShowDeletedItemsInputDto : PagedSortedAndFilteredInputDto
    {
        public bool ShowDeletedItems { get; set; }
    }
}
