using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Storage
{
    /// <summary>
    /// A stored file (attachment, generated report, exported data). ExpireDate, when set, lets the
    /// maintenance worker delete it after that time.
    /// </summary>
    [Table("AppBinaryObjects")]
    public class BinaryObject : Entity<Guid>, IMayHaveTenant
    {
        public BinaryObject()
        {
            Id = Guid.NewGuid();
        }

        public BinaryObject(int? tenantId, byte[] bytes, string description = null, DateTime? expireDate = null)
            : this()
        {
            TenantId = tenantId;
            Bytes = bytes;
            Description = description;
            ExpireDate = expireDate;
        }

        public int? TenantId { get; set; }

        [MaxLength(4096)]
        public string Description { get; set; }

        [Required]
        public byte[] Bytes { get; set; }

        public DateTime? ExpireDate { get; set; }
    }
}
