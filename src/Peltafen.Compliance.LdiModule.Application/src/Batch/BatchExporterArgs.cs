using Abp.Domain.Entities;

namespace Peltafen.Compliance.LdiModule.Batch
{
    /// <summary>
    /// Arguments for a batch export job: the record to export and the export configuration to
    /// apply.
    /// </summary>
    public class BatchExporterArgs
    {
        public int TenantId { get; set; }
        public Abp.UserIdentifier User { get; set; }
        public long BatchControlRecordId { get; set; }
        public long ExportConfigurationId { get; set; }
    }
}
