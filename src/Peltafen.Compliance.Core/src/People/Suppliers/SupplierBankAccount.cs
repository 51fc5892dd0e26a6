/*
 * Maps one bank account of a supplier to the People.SupplierBankAccount table. Through
 * FullAuditedEntity it gets ABP's creation, modification and soft-delete auditing, and through
 * IMustHaveTenant it is filtered per tenant.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A bank account of a supplier; one of them may be the prefered one.
    /// </summary>
    [Table("SupplierBankAccount", Schema = "People")]
    public class SupplierBankAccount : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long SupplierId { get; set; }

        [MaxLength(256)]
        public string Name { get; set; }

        [MaxLength(64)]
        public string Cbu { get; set; }

        [MaxLength(64)]
        public string Alias { get; set; }

        [MaxLength(16)]
        public string Moneda { get; set; }

        /// <summary>
        /// Nothing in this class enforces that only one account of a supplier has IsPrefered set.
        /// </summary>
        public bool IsPrefered { get; set; }

        public Supplier Supplier { get; set; }
    }
}
