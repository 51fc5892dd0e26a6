using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People
{
    /// <summary>
    /// The activities of one person, optionally filtered by description.
    /// </summary>
    public class PersonActividadListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public long PersonId { get; set; }
    }
}
