/*
 * Shows a named threshold decimal value with full audit fields.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosUmbralDto : FullAuditedEntityDto<long>
    {
        public string Name { get; set; }

        public decimal Value { get; set; }
    }
}
