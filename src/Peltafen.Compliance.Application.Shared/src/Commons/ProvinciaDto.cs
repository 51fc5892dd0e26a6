/*
 * Carries a Provincia row, keyed by a long Id from EntityDto<long>.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    public class ProvinciaDto : EntityDto<long>
    {
        public long PaisId { get; set; }

        public string Name { get; set; }

        public int RiskLevel { get; set; }
    }
}
