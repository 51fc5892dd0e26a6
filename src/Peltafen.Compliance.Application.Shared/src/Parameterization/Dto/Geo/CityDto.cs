/*
 * Read model for a city, keyed by long, that points at its state through an int StateId.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class CityDto : EntityDto<long>
    {
        public string Name { get; set; }
        public string ZipCode { get; set; }
        public int StateId { get; set; }
    }
}
