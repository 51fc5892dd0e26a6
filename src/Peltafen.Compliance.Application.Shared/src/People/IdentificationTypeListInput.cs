/*
 * Pages, sorts and filters identification types, optionally including deleted ones.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People
{
    public class IdentificationTypeListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
    }
}
