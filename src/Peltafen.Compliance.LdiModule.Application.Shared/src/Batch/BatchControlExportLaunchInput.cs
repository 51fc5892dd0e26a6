/*
 * Pairs a batch execution record with the export configuration to run on it.
 */
namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlExportLaunchInput
    {
        public long BatchControlRecordId { get; set; }

        public long BatchControlExportConfigurationId { get; set; }
    }
}
