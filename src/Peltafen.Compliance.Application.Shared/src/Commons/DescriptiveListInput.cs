namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// The entries of one descriptive table, deleted or not, optionally filtered by description.
    /// </summary>
    public class DescriptiveListInput
    {
        public string PartitionKey { get; set; }

        public string Filter { get; set; }

        public bool ShowDeletedItems { get; set; }
    }
}
