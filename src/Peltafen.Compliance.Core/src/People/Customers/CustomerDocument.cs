/*
 * Customer document entity. Each row ties a customer to a document type from the Descriptive
 * catalog, with a state, a description, validity dates and an optional stored file.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A document of a customer, with its file kept as a binary object.
    /// </summary>
    [Table("CustomerDocument", Schema = "People")]
    public class CustomerDocument : FullAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CustomerId { get; set; }

        [Required]
        public long DocumentTypeId { get; set; }

        /// <summary>
        /// Estado is declared on an nvarchar(24) column, and every row must carry a value.
        /// </summary>
        [Required]
        [Column(TypeName = "nvarchar(24)")]
        public DocumentState Estado { get; set; }

        [Required]
        [MaxLength(100)]
        public string Description { get; set; }

        public DateTime? FechaPrometida { get; set; }

        /// <summary>
        /// VigenciaDesde and VigenciaHasta are both optional, and nothing here checks that the
        /// start precedes the end.
        /// </summary>
        public DateTime? VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        [MaxLength(100)]
        public string Almacenamiento { get; set; }

        /// <summary>
        /// Optional here: a document row can exist without a stored file, unlike CustomerKyc, whose
        /// BinaryObjectId is a non-nullable Guid.
        /// </summary>
        public Guid? BinaryObjectId { get; set; }

        public Customer Customer { get; set; }

        public Descriptive DocumentType { get; set; }

        public BinaryObject BinaryObject { get; set; }
    }
}
