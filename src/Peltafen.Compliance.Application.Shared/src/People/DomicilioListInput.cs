using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The addresses of one person, optionally filtered by street.
    /// </summary>
    public class DomicilioListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public long PersonId { get; set; }
    }
}
