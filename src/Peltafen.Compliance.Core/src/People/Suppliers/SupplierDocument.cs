/*
 * Maps a supplier's document to People.SupplierDocument. The row holds its type, state,
 * description and promised and validity dates, and points to the stored file through an optional
 * BinaryObject key. It is soft-deletable, audited and filtered per tenant by the ABP base class
 * and interface.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People.Suppliers
{
    /// <summary>
    /// A document of a supplier, with its file kept as a binary object.
    /// </summary>
    [Table("SupplierDocument", Schema = "People")]
    public class SupplierDocument : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long SupplierId { get; set; }

        [Required]
        public long DocumentTypeId { get; set; }

        /// <summary>
        /// The column type is nvarchar(24), so whatever stored form DocumentState takes must fit in
        /// 24 characters.
        /// </summary>
        [Required]
        [Column(TypeName = "nvarchar(24)")]
        public DocumentState Estado { get; set; }

        [Required]
        [MaxLength(100)]
        public string Description { get; set; }

        public DateTime? FechaPrometida { get; set; }

        public DateTime? VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        [MaxLength(100)]
        public string Almacenamiento { get; set; }

        /// <summary>
        /// Nullable, so a document row can exist before any file is attached. BinaryObject below is
        /// the navigation that uses this key.
        /// </summary>
        public Guid? BinaryObjectId { get; set; }

        public Supplier Supplier { get; set; }

        public Descriptive DocumentType { get; set; }

        public BinaryObject BinaryObject { get; set; }
    }
}
