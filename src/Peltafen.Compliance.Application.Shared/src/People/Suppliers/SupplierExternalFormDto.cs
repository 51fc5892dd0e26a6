/*
 * Pairs a supplier with its current due diligence process for an external form.
 */
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierExternalFormDto
    {
        public SupplierDto Supplier { get; set; }
        public DueDilligenceProcessDto CurrentDueDilligenceProcess { get; set; }
    }
}
