/*
 * Groups a batch control with its segment's display name and its last execution record.
 */
namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlDetails
    {
        public BatchControlConfigDto Control { get; set; }

        public string SegmentDisplayName { get; set; }

        public BatchControlRecordDto LastControlExecution { get; set; }
    }
}
