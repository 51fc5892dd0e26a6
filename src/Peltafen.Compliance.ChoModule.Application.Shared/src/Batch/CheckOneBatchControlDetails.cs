/*
 * Bundles a batch control config with its segment's display name and its most recent execution
 * record.
 */
#nullable disable
namespace Peltafen.Compliance.ChoModule.Batch;

public class CheckOneBatchControlDetails
{
    public CheckOneBatchControlConfigDto Control { get; set; }
    public string SegmentDisplayName { get; set; }
    public CheckOneBatchControlRecordDto LastControlExecution { get; set; }
}
