/*
 * Per-tenant catalog of identification types, referred to by Person.IdentificationTypeId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.People
{
    [Table("IdentificationType", Schema = "People")]
    public class IdentificationType : Entity<long>, IMustHaveTenant, ISoftDelete
    {
        public IdentificationType()
        {
        }

        public IdentificationType(string name, int tenantId)
        {
            Name = name;
            TenantId = tenantId;
        }

        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(32)]
        public string Name { get; set; }

        /// <summary>
        /// Soft delete keeps the row, so people already using it keep a valid IdentificationTypeId
        /// while ABP hides it from default queries.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
