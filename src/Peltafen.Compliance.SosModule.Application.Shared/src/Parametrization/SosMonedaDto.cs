/*
 * Shows a currency with its name, symbol and country, both as a nested CountryDto and as an id. It
 * has creation audit fields and ABP's soft-delete flag.
 */
using Abp.Domain.Entities;
using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosMonedaDto : Abp.Application.Services.Dto.CreationAuditedEntityDto<long>, ISoftDelete
    {
        public CountryDto Country { get; set; }

        public string Name { get; set; }

        public string Symbol { get; set; }

        public long CountryId { get; set; }

        public bool IsDeleted { get; set; }
    }
}
