/*
 * Application service contract for geographic and currency reference data. Countries, states,
 * cities and currencies each get a filtered list read plus create, update and delete, while IVA
 * conditions can only be listed. The list reads return ListResultDto directly, whereas every write
 * returns a Task.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Parameterization.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.Parameterization
{
    public interface IParametrizationAppService : IApplicationService
    {
        ListResultDto<CountryDto> GetCountries(FilterInput input);
        Task CreateCountry(CreateCountryInput input);
        Task UpdateCountry(UpdateCountryInput input);
        Task DeleteCountry(EntityDto<long> input);
        /// <summary>
        /// States are listed within one country, chosen by countryID alongside the shared filter
        /// input.
        /// </summary>
        ListResultDto<StateDto> GetStates(FilterInput input, long countryID);
        Task CreateState(CreateStateInput input);
        Task UpdateState(UpdateStateInput input);
        Task DeleteState(EntityDto<long> input);
        /// <summary>
        /// Cities are scoped by stateID the same way, so callers walk country, then state, then
        /// city.
        /// </summary>
        ListResultDto<CityDto> GetCities(FilterInput input, long stateID);
        Task CreateCity(CreateCityInput input);
        Task UpdateCity(UpdateCityInput input);
        /// <summary>
        /// Each delete identifies its row only by the long Id in EntityDto&lt;long&gt;.
        /// </summary>
        Task DeleteCity(EntityDto<long> input);
        ListResultDto<CurrencyDto> GetCurrencies(FilterInput input);
        Task CreateCurrency(CreateCurrencyInput input);
        Task UpdateCurrency(UpdateCurrencyInput input);
        Task DeleteCurrency(EntityDto<long> input);
        ListResultDto<IvaConditionDto> GetIvaCondition(FilterInput input);
    }
}
