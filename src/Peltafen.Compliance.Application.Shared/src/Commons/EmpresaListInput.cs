/*
 * Adds nothing to its base class; every list option is inherited.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Commons
{
    public class EmpresaListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
    }
}
