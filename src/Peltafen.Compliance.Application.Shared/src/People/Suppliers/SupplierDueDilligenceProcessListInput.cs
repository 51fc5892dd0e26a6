/*
 * Pages the due diligence records of one supplier, chosen by SupplierId.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierDueDilligenceProcessListInput : PagedInputDto
    {
        public long SupplierId { get; set; }
    }
}
