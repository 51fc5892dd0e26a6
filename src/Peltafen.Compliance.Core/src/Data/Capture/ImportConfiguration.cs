using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;
using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// A tenant's plain-text import configuration: the repository it fills, the source file read
    /// from the tenant's source directory, the column settings and the optional schedule, both
    /// kept as JSON.
    /// </summary>
    [Table("ImportConfiguration", Schema = "Data")]
    public class ImportConfiguration : AuditedEntity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        public OriginKind OriginKind { get; set; }

        [Required]
        [MaxLength(256)]
        public string RepositoryName { get; set; }

        [MaxLength(256)]
        public string SourceFileName { get; set; }

        public bool IsValid { get; set; }

        public string InvalidationReason { get; set; }

        public string SerializedImportConfiguration { get; set; }

        public string SerializedScheduleConfiguration { get; set; }

        public string PreviewData { get; set; }
    }
}
