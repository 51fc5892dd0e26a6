/*
 * A named kind of document tied to a module and owned by a tenant or, with a null TenantId, by the
 * host under ABP's IMayHaveTenant filter. FullAuditedEntity gives it creation, change and
 * soft-delete audit fields, and Users holds the per-user permissions on its documents.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Documents
{
    /// <summary>
    /// A kind of document of one module ("App.TFTModule", "App.PycModule"), with the users that may
    /// edit, publish and validate its documents.
    /// </summary>
    [Table("DocumentType", Schema = "Documents")]
    public class DocumentType : FullAuditedEntity<long>, IMayHaveTenant
    {
        /// <summary>
        /// Sets every scalar field from its arguments. Users is left null, so code that adds
        /// permissions to a new type has to create the collection first.
        /// </summary>
        public DocumentType(int? tenantId, string name, bool isValidationDouble, string module, string description = null, bool? useAsDefaultInNewTenants = null)
        {
            TenantId = tenantId;
            Name = name;
            IsValidationDouble = isValidationDouble;
            Module = module;
            Description = description;
            UseAsDefaultInNewTenants = useAsDefaultInNewTenants;
        }

        public int? TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public bool IsValidationDouble { get; set; }

        [MaxLength(128)]
        public string Module { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// This is nullable, so "not set" stays distinct from false.
        /// </summary>
        public bool? UseAsDefaultInNewTenants { get; set; }

        public ICollection<UserDocumentType> Users { get; set; }
    }
}
