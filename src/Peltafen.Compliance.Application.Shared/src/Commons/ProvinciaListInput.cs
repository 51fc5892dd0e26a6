/*
 * Extends the inherited paged, sorted and filtered list input with PaisId.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Commons
{
    public class ProvinciaListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public long PaisId { get; set; }
    }
}
