using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A branch to edit with the places to choose from; states and cities are given for the
    /// country and state already chosen.
    /// </summary>
    public class SucursalEditDto
    {
        public SucursalDto Sucursal { get; set; }

        public CountryDto[] Countries { get; set; }

        public StateDto[] States { get; set; }

        public CityDto[] Cities { get; set; }
    }
}
