namespace Peltafen.Compliance.Commons
{
    public class DescriptiveEditInput
    {
        public long? Id { get; set; }

        public string PartitionKey { get; set; }

        public string Description { get; set; }

        public int RiskLevel { get; set; }
    }
}
