/*
 * Maps one due dilligence process of a supplier to People.SupplierDueDilligenceProcess. The row
 * holds its version, expiry, result and comments, and a required link to its stored file. It is
 * audited, soft-deletable and filtered per tenant.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A finished due dilligence of a supplier: its version, result and the PDF issued for it.
    /// </summary>
    [Table("SupplierDueDilligenceProcess", Schema = "People")]
    public class SupplierDueDilligenceProcess : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long SupplierId { get; set; }

        public int Version { get; set; }

        public DateTime? Expiration { get; set; }

        public long? DueDilligenceProcessId { get; set; }

        /// <summary>
        /// Null when no result has been recorded for the process.
        /// </summary>
        public DueDilligenceProcessResult? DueDilligenceProcessResult { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Not nullable, unlike the supplier document's key, so every row must reference a stored
        /// binary object.
        /// </summary>
        public Guid BinaryObjectId { get; set; }

        public Supplier Supplier { get; set; }

        public BinaryObject BinaryObject { get; set; }
    }
}
