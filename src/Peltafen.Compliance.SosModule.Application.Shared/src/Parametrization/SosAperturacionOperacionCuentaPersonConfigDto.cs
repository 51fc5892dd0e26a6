/*
 * Shows a configuration for an optional company with two filters, relation types and signer types.
 * Each filter appears as an id array, as resolved descriptive entries, and as a serialized string,
 * alongside full audit fields.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosAperturacionOperacionCuentaPersonConfigDto : FullAuditedEntityDto<long>
    {
        public EmpresaDto Empresa { get; set; }

        public long[] TipoRelacionFilter { get; set; }

        public DescriptiveDto[] TipoRelacionFilterDescriptives { get; set; }

        public long[] TipoFirmanteFilter { get; set; }

        public DescriptiveDto[] TipoFirmanteFilterDescriptives { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// Nullable, so a configuration need not be tied to a company.
        /// </summary>
        public int? EmpresaId { get; set; }

        public string SerializedTipoRelacionFilter { get; set; }

        public string SerializedTipoFirmanteFilter { get; set; }
    }
}
