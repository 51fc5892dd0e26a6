/*
 * Extends the inherited list input with an int EmpresaId.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Commons
{
    public class SucursalListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public int EmpresaId { get; set; }
    }
}
