using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Data.DynamicForms
{
    /// <summary>
    /// One version of a tenant's dynamic form for an entity (EntityName). A version in use is
    /// kept and a changed form is saved as the next version.
    /// </summary>
    [Table("DynamicFormConfig", Schema = "Data")]
    public class DynamicFormConfig : FullAuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string EntityName { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// The form's version (Version), as People's UpdateCustomer/UpdateSupplier name it.
        /// </summary>
        [NotMapped]
        public int EntityVersionId
        {
            get { return Version; }
            set { Version = value; }
        }

        public bool IsInUse { get; set; }

        [Required]
        public string SerializedConfiguration { get; set; }
    }
}
