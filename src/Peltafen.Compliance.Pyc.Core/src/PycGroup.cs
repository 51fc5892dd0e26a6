/*
 * Stores a tenant's group of chapters as an audited, soft-deletable entity through
 * FullAuditedEntity, and reaches its chapters by a navigation collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Pyc.Core
{
    /// <summary>
    /// A group of chapters; its name is unique within the tenant.
    /// </summary>
    public class PycGroup : FullAuditedEntity<long>, IMayHaveTenant
    {
        /// <summary>
        /// This is the only constructor. It leaves Chapters null until the collection is loaded or
        /// assigned.
        /// </summary>
        public PycGroup(int? tenantId, string name, string description)
        {
            TenantId = tenantId;
            Name = name;
            Description = description;
        }

        /// <summary>
        /// Nullable as IMayHaveTenant requires. A null value marks a host-side group.
        /// </summary>
        public int? TenantId { get; set; }

        [Required]
        public string Name { get; set; }

        public string Description { get; set; }

        public ICollection<PycChapter> Chapters { get; set; }
    }
}
