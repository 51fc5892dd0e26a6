namespace Peltafen.Compliance.Commons
{
    public class ProvinciaEditInput
    {
        public long? Id { get; set; }

        public long PaisId { get; set; }

        public string Name { get; set; }

        public int RiskLevel { get; set; }
    }
}
