/*
 * Groups a city id with its state id and country id, all long, set through the constructor.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Parameterization.Dto.Geo
{
    public class GeoCity : EntityDto<long>
    {
        public long City { get; set; }
        public long State { get; set; }
        public long Country { get; set; }

        /// <summary>
        /// The arguments come in city, state, country order.
        /// </summary>
        public GeoCity(long city, long state, long country)
        {
            City = city;
            Country = country;
            State = state;
        }
    }
}
