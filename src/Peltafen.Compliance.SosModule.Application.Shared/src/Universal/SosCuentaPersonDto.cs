/*
 * Transfers an account-person link with full audit fields. Nested account, person, relation type
 * and signer type objects sit beside their ids, and the signer type and the relation date are
 * optional.
 */
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaPersonDto : FullAuditedEntityDto<long>
    {
        public SosCuentaDto Cuenta { get; set; }
        public PersonDto2 Person { get; set; }
        public DescriptiveDto TipoRelacion { get; set; }
        public DescriptiveDto TipoFirmante { get; set; }
        public long CuentaId { get; set; }
        public long PersonId { get; set; }
        public long TipoRelacionId { get; set; }
        public long? TipoFirmanteId { get; set; }
        public System.DateTime? FechaAltaRelacion { get; set; }
    }
}
