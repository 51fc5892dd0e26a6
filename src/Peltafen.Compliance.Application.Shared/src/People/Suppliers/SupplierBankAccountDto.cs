using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A bank account of a supplier; one of them may be the preferred one.
    /// </summary>
    public class SupplierBankAccountDto : FullAuditedEntityDto<long>
    {
        public string Name { get; set; }

        public string Cbu { get; set; }

        public string Alias { get; set; }

        public string Moneda { get; set; }

        public bool IsPrefered { get; set; }
    }
}
