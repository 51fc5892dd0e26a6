/*
 * Read model for a country, keyed by long, with its name and SwiftCode.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class CountryDto : EntityDto<long>
    {
        public string Name { get; set; }
        public string SwiftCode { get; set; }
    }
}
