using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A country with its risk data: risk level, tax haven, and non-cooperative per GAFI.
    /// </summary>
    public class PaisDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Swift { get; set; }

        public int RiskLevel { get; set; }

        public bool ParaisoFiscal { get; set; }

        public bool PaisNoColaborativoGAFI { get; set; }
    }
}
