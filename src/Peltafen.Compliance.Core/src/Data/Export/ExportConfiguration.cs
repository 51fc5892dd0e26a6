using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Data.Export
{
    /// <summary>
    /// A tenant's saved export setting of one kind (ExportConfigurationType, e.g.
    /// "Ldi.Batch.ExportConfigurationType"), kept as JSON.
    /// </summary>
    [Table("ExportConfiguration", Schema = "Data")]
    public class ExportConfiguration : Entity<long>, IMustHaveTenant
    {
        public int TenantId { get; set; }

        [Required]
        [MaxLength(256)]
        public string Name { get; set; }

        [Required]
        [MaxLength(128)]
        public string ExportConfigurationType { get; set; }

        public string SerializedExportConfiguration { get; set; }
    }
}
