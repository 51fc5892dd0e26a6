/*
 * Carries a bank account of supplier SupplierId to add (Id null) or change, with its Cbu, Alias,
 * Moneda and preferred flag.
 */
namespace Peltafen.Compliance.People.Suppliers
{
    public class SupplierBankAccountEditInput
    {
        public long? Id { get; set; }

        public long SupplierId { get; set; }

        public string Name { get; set; }

        public string Cbu { get; set; }

        public string Alias { get; set; }

        public string Moneda { get; set; }

        public bool IsPrefered { get; set; }
    }
}
