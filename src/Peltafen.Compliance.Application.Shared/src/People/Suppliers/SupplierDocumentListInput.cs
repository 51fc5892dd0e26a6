/*
 * Pages, sorts and filters the documents of one supplier.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDocumentListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public long SupplierId { get; set; }
    }
}
