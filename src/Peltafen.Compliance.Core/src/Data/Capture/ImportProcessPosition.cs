using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Abp.Domain.Entities;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// How far an import run (ExecutionId) has read a file, so a resumed run starts after the last
    /// imported position.
    /// </summary>
    [Table("ImportProcessPosition", Schema = "Data")]
    public class ImportProcessPosition : Entity<long>, IMayHaveTenant
    {
        public int? TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string ExecutionId { get; set; }

        [Required]
        [MaxLength(1024)]
        public string FullFileName { get; set; }

        public long LastImportedPosition { get; set; }
    }
}
