using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// A tenant's import configuration for the data capture API: the repository it fills and the
    /// column mappings (JSON), looked up by name when a caller posts items.
    /// </summary>
    [Table("ImportConfigurationApi", Schema = "Data")]
    public class ImportConfigurationApi : AuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(50)]
        public string Name { get; set; }

        [Required]
        [MaxLength(256)]
        public string RepositoryName { get; set; }

        public string SerializedImportConfiguration { get; set; }

        public bool IsValid { get; set; }

        public string InvalidationReason { get; set; }
    }
}
