using Abp.Domain.Entities;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Peltafen.Compliance.SosModule.Universal
{
    /// <summary>
    /// Marks an import configuration as already processed by a capture execution, so a resumed
    /// execution skips it.
    /// </summary>
    [Table("CaptureImportProcessControl", Schema = "Sos")]
    public class SosCaptureImportProcessControl : Entity<long>
    {
        [Required]
        public int TenantId { get; set; }

        [Required]
        [MaxLength(128)]
        public string ExecutionId { get; set; }

        [Required]
        public long ImportConfigurationId { get; set; }
    }
}
