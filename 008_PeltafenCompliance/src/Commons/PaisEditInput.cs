namespace Peltafen.Compliance.Commons
{
    public class PaisEditInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public string Swift { get; set; }

        public int RiskLevel { get; set; }

        public bool ParaisoFiscal { get; set; }

        public bool PaisNoColaborativoGAFI { get; set; }
    }
}
