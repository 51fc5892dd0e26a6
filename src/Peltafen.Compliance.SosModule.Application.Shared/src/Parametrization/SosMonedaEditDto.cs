/*
 * Pairs the currency being edited with the countries a form can choose from.
 */
using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosMonedaEditDto
    {
        public SosMonedaDto Moneda { get; set; }

        public CountryDto[] Countries { get; set; }
    }
}
