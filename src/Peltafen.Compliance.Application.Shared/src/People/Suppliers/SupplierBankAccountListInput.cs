/*
 * Pages, sorts and filters the bank accounts of one supplier.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierBankAccountListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto
    {
        public long SupplierId { get; set; }
    }
}
