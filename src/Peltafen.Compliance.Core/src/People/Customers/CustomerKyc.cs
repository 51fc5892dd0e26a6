/*
 * Entity recording issued KYC documents. Unlike CustomerDocument it is only creation-audited, so
 * rows carry no modification or soft-delete fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// A KYC document issued for a customer: its version, expiration and the PDF.
    /// </summary>
    [Table("CustomerKyc", Schema = "People")]
    public class CustomerKyc : CreationAuditedEntity<long>, IMustHaveTenant
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        public long CustomerId { get; set; }

        /// <summary>
        /// Plain int. Nothing here makes it unique per customer.
        /// </summary>
        public int Version { get; set; }

        public DateTime? Expiration { get; set; }

        public string Comments { get; set; }

        /// <summary>
        /// Non-nullable Guid: every row must point to a stored file.
        /// </summary>
        public Guid BinaryObjectId { get; set; }

        public Customer Customer { get; set; }

        public BinaryObject BinaryObject { get; set; }
    }
}
