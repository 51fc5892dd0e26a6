/*
 * Serves reference data for compliance: countries, states, cities, currencies, regulation types
 * and the named parameters under each type. The list getters share one pattern: a positive
 * IdFilter returns only that record, else a non-blank Filter narrows by name, else all records in
 * scope are returned, and the entities are then mapped to DTOs. Create, update and delete methods
 * carry the "Pages.Administration.Parametrization" permission, while the read methods have no
 * attribute of their own. A parameter can only be created under a regulation type that already
 * exists for the same country, and the fixed getters near the end read parameter names through
 * GetParameters using hardcoded type names.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Parameterization.Dto;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;
using Peltafen.Compliance.Parameterization.Geo;

namespace Peltafen.Compliance.Parameterization
{
    public class ParametrizationAppService : ComplianceAppServiceBase, IParametrizationAppService
    {
        /// <summary>
        /// Each repository is set once in the constructor and only read afterwards; every method in
        /// this class goes through one of these to reach storage.
        /// </summary>
        private readonly IRepository<Country, long> _countryRepository;
        private readonly IRepository<State, long> _stateRepository;
        private readonly IRepository<City, long> _cityRepository;
        private readonly IRepository<Currency, long> _currencyRepository;
        private readonly IRepository<IvaCondition, long> _ivaRepository;
        private readonly IRepository<RegulationParameter, long> _regulationParameterRepository;
        private readonly IRepository<RegulationType, long> _regulationTypeRepository;

        public ParametrizationAppService(IRepository<Country, long> countryRepository, IRepository<State, long> stateRepository, IRepository<City, long> cityRepository, IRepository<Currency, long> currencyRepository, IRepository<IvaCondition, long> ivaRepository, IRepository<RegulationParameter, long> regulationParameterRepository, IRepository<RegulationType, long> regulationTypeRepository)
        {
            _countryRepository = countryRepository;
            _stateRepository = stateRepository;
            _cityRepository = cityRepository;
            _currencyRepository = currencyRepository;
            _ivaRepository = ivaRepository;
            _regulationParameterRepository = regulationParameterRepository;
            _regulationTypeRepository = regulationTypeRepository;
        }

        #region Countries

        /// <summary>
        /// The branches run in a fixed order and the first one that applies returns. With IdFilter
        /// = 5 and Filter = "arg", only country 5 comes back and the text is ignored. An IdFilter
        /// of null, zero or a negative number moves on to the text check.
        /// </summary>
        public ListResultDto<CountryDto> GetCountries(FilterInput input)
        {
            List<Country> result = new();
            //Obtener por filtro numérico siempre que exista
            if (input.IdFilter is not null && input.IdFilter > 0)
            {
                // Repository Get throws when no country has this id, so an unknown id fails the
                // call instead of returning an empty list.
                result.Add(_countryRepository.Get((long)input.IdFilter));
                return new ListResultDto<CountryDto>(ObjectMapper.Map<List<CountryDto>>(result));
            }

            //Obtener por filtro string siempre que exista
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                // Lower-casing both sides makes the match case-insensitive, so "ARG" finds
                // "Argentina". GetAllList materializes the rows, and the sort by name then runs in
                // memory.
                result = _countryRepository.GetAllList(query =>
                query.Name.ToLower().Contains(input.Filter.ToLower())).OrderBy(p => p.Name).ToList();
                return new ListResultDto<CountryDto>(ObjectMapper.Map<List<CountryDto>>(result));
            }

            //Obtener todo siempre que no entre a ninguna opción anterior
            result = _countryRepository.GetAllList().OrderBy(p => p.Name).ToList();
            return new ListResultDto<CountryDto>(ObjectMapper.Map<List<CountryDto>>(result));
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateCountry(CreateCountryInput input)
        {
            // The mapper builds the whole entity from the input, so any field the mapping leaves
            // out keeps the entity's default value.
            var country = ObjectMapper.Map<Country>(input);
            await _countryRepository.InsertAsync(country);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateCountry(UpdateCountryInput input)
        {
            // Only Name and SwiftCode are copied onto the loaded country; all other columns keep
            // their stored values. GetAsync throws for an unknown id before anything is changed.
            var country = await _countryRepository.GetAsync(input.Id);

            country.Name = input.Name;
            country.SwiftCode = input.SwiftCode;

            await _countryRepository.UpdateAsync(country);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteCountry(EntityDto<long> input)
        {
            await _countryRepository.DeleteAsync(input.Id);
        }

        public async Task<ListResultDto<string>> GetArgentinianStates()
        {
            // Matches the country by its upper-cased name, so any casing of "Argentina" qualifies.
            // The result holds only the state names, sorted alphabetically.
            var states = await _stateRepository.GetAllIncluding(state => state.Country)
                .Where(x => x.Country.Name.ToUpper().Equals("ARGENTINA"))
                .Select(x => x.Name)
                .OrderBy(x => x)
                .ToListAsync();
            // "NO APLICA" rows are removed in memory after the query, in any casing, so they never
            // reach callers even though they are stored as states.
            states.RemoveAll(x => x.ToUpper().Equals("NO APLICA"));

            return new ListResultDto<string>(states);
        }

        #endregion

        #region States

        /// <summary>
        /// CountryId limits only the text and default branches. An id lookup returns that state
        /// whatever country it belongs to.
        /// </summary>
        public ListResultDto<StateDto> GetStates(FilterInput input, long CountryId)
        {
            List<State> result = new();

            //Obtener por filtro numérico siempre que exista
            if (input.IdFilter is not null && input.IdFilter > 0)
            {
                result.Add(_stateRepository.Get((long)input.IdFilter));
                return new ListResultDto<StateDto>(ObjectMapper.Map<List<StateDto>>(result));
            }

            //Obtener por filtro string siempre que exista            
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                // Requires both the country match and a case-insensitive name match; a blank
                // Filter never gets here and falls through to the full country list.
                result = _stateRepository.GetAllList(state =>
                state.CountryId == CountryId && state.Name.ToLower().Contains(input.Filter.ToLower())).OrderBy(p => p.Name).ToList();
                return new ListResultDto<StateDto>(ObjectMapper.Map<List<StateDto>>(result));
            }

            //Obtener todo siempre que no entre a ninguna opción anterior
            result = _stateRepository.GetAllList(state => state.CountryId == CountryId).OrderBy(p => p.Name).ToList();
            return new ListResultDto<StateDto>(ObjectMapper.Map<List<StateDto>>(result));
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateState(CreateStateInput input)
        {
            var state = ObjectMapper.Map<State>(input);
            await _stateRepository.InsertAsync(state);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateState(UpdateStateInput input)
        {
            // Setting CountryId moves the state to another country; its cities keep pointing at
            // this state.
            var state = await _stateRepository.GetAsync(input.Id);

            state.Name = input.Name;
            state.CountryId = input.CountryId;
            await _stateRepository.UpdateAsync(state);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteState(EntityDto<long> input)
        {
            await _stateRepository.DeleteAsync(input.Id);
        }

        #endregion

        #region Cities

        /// <summary>
        /// Same three-step precedence as GetStates. stateID scopes only the text and default
        /// branches, not the id lookup.
        /// </summary>
        public ListResultDto<CityDto> GetCities(FilterInput input, long stateID)
        {
            List<City> result = new();

            //Obtener por filtro numérico siempre que exista
            if (input.IdFilter is not null && input.IdFilter > 0)
            {
                result.Add(_cityRepository.Get((long)input.IdFilter));
                return new ListResultDto<CityDto>(ObjectMapper.Map<List<CityDto>>(result));
            }

            //Obtener por filtro string siempre que exista
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                result = _cityRepository.GetAllList(query =>
                query.StateId == stateID && query.Name.ToLower().Contains(input.Filter.ToLower()))
                    .OrderBy(p => p.Name).ToList();
                return new ListResultDto<CityDto>(ObjectMapper.Map<List<CityDto>>(result));
            }
            //Obtener todo siempre que no entre a ninguna opción anterior
            result = _cityRepository.GetAllList(city => city.StateId == stateID).OrderBy(p => p.Name).ToList();
            return new ListResultDto<CityDto>(ObjectMapper.Map<List<CityDto>>(result));
        }

        public CityDto GetCityWithZip(string input)
        {
            // Looks for an exact zip code match and takes the first one. The State and its Country
            // are loaded with the city so the mapper can fill nested values. With no match, null
            // is handed to the mapper.
            var result = _cityRepository.GetAllIncluding(x => x.State.Country).Where(x => x.ZipCode == input).FirstOrDefault();
            return ObjectMapper.Map<CityDto>(result);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateCity(CreateCityInput input)
        {
            var city = ObjectMapper.Map<City>(input);
            await _cityRepository.InsertAsync(city);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateCity(UpdateCityInput input)
        {
            // Name, ZipCode and StateId are replaced together, so a caller that wants to keep any
            // of them must send the current value.
            var city = await _cityRepository.GetAsync(input.Id);

            city.Name = input.Name;
            city.ZipCode = input.ZipCode;
            city.StateId = input.StateId;

            await _cityRepository.UpdateAsync(city);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteCity(EntityDto<long> input)
        {
            await _cityRepository.DeleteAsync(input.Id);
        }

        /// <summary>
        /// Resolves an exact city name to its city, state and country ids.
        /// </summary>
        public GeoCity GetCity(string filter)
        {
            // The result starts with all three ids at zero and stays that way unless exactly one
            // city has this exact name. Both no match and several matches (for example two cities
            // named "San Martín") return zeros, so callers cannot tell those cases apart.
            var result = new GeoCity(0, 0, 0);
            var queryResult = _cityRepository.GetAll().Where(x => x.Name == filter).ToList();
            if (queryResult.Count == 1)
            {
                result.City = queryResult[0].Id;
                result.State = queryResult[0].StateId;
                // The country id is not stored on the city, so it is read from the city's state
                // with a second lookup; Get throws if that state is missing.
                result.Country = _stateRepository.Get(result.State).CountryId;
            }
            return result;
        }

        #endregion       

        #region Currencies


        public ListResultDto<CurrencyDto> GetCurrencies(FilterInput input)
        {
            var result = new List<Currency>();
            //Obtener por filtro numérico siempre que exista
            if (input.IdFilter is not null && input.IdFilter > 0)
            {
                result.Add(_currencyRepository.Get((long)input.IdFilter));
                return new ListResultDto<CurrencyDto>(ObjectMapper.Map<List<CurrencyDto>>(result));
            }

            //Obtener por filtro string siempre que exista            
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                // Case-insensitive name match, sorted by name in memory after loading.
                result = _currencyRepository.GetAllList(query =>
                query.Name.ToLower().Contains(input.Filter.ToLower())).OrderBy(p => p.Name).ToList();
                return new ListResultDto<CurrencyDto>(ObjectMapper.Map<List<CurrencyDto>>(result));
            }

            //Obtener todo siempre que no entre a ninguna opción anterior
            result = _currencyRepository.GetAll().ToList();
            return new ListResultDto<CurrencyDto>(ObjectMapper.Map<List<CurrencyDto>>(result));
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateCurrency(CreateCurrencyInput input)
        {
            var currency = ObjectMapper.Map<Currency>(input);
            await _currencyRepository.InsertAsync(currency);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateCurrency(UpdateCurrencyInput input)
        {
            // Name, IsoCode and Symbol are overwritten together; other currency fields are left as
            // stored.
            var currency = await _currencyRepository.GetAsync(input.Id);

            currency.Name = input.Name;
            currency.IsoCode = input.IsoCode;
            currency.Symbol = input.Symbol;

            await _currencyRepository.UpdateAsync(currency);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteCurrency(EntityDto<long> input)
        {
            await _currencyRepository.DeleteAsync(input.Id);
        }

        #endregion       

        #region Parameters

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteParameter(EntityDto<long> input)
        {
            await _regulationParameterRepository.DeleteAsync(input.Id);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateParameter(UpdateParameterInput input)
        {
            var result = await _regulationParameterRepository.GetAsync(input.Id);
            result.Name = input.Name;
            await _regulationParameterRepository.UpdateAsync(result);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateParameter(ParameterCreatorInput input)
        {
            // The parent type is found by its name (ParameterName) and the country together.
            // input.Name becomes the new parameter's own name. Example: ParameterName "Convenio",
            // CountryId 1, Name "X" adds "X" under country 1's Convenio type.
            var type = _regulationTypeRepository.GetAll().Where(x => x.Name == input.ParameterName && x.CountryId == input.CountryId)
                .FirstOrDefault();
            if (type == null)
            {
                // Stops with a localized message before inserting, so a parameter is never created
                // without a parent type.
                throw new UserFriendlyException(L("ParameterTypeNotFound"));
            }
            await _regulationParameterRepository.InsertAsync(new RegulationParameter(input.Name, type.Id));             
        }
        public ListResultDto<string> GetParameters(string parameterFilter)
        {
            // Types are matched here by exact name only, with no country condition. If several
            // countries define a type with this name, only the first one found supplies the
            // parameters.
            var type = _regulationTypeRepository.GetAll().Where(x => x.Name == parameterFilter)
                .FirstOrDefault();
            if (type == null)
            {
                throw new UserFriendlyException(L("ParametertypeNotFound"));
            }
            else
            {
                // Returns only the parameter names, sorted alphabetically; the mapping copies a
                // string list into a string list.
                var query = _regulationParameterRepository.GetAll().Where(x => x.RegulationTypeId == type.Id).Select(x => x.Name)
                    .OrderBy(p => p).ToList();
                return new ListResultDto<string>(ObjectMapper.Map<List<string>>(query));
            }           
        }

        #endregion       

        #region Types        

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task DeleteType(EntityDto<long> input)
        {
            await _regulationTypeRepository.DeleteAsync(input.Id);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task UpdateType(UpdateParameterTypeInput input)
        {
            // Only the type's name changes; its country and its parameters remain attached.
            var result = await _regulationTypeRepository.GetAsync(input.Id);
            result.Name = input.Name;
            await _regulationTypeRepository.UpdateAsync(result);
        }

        [AbpAuthorize("Pages.Administration.Parametrization")]
        public async Task CreateType(ParameterCreatorInput input)
        {
            // The duplicate check uses ParameterName together with CountryId, while the new type
            // is named from input.Name and linked to input.CountryId.
            var result = _regulationTypeRepository.GetAll().Where(x => x.Name == input.ParameterName && x.CountryId == input.CountryId).FirstOrDefault();
            if (result != null)
            {
                throw new UserFriendlyException(L("ParameterTypeAlreadyExist"));
            }
            await _regulationTypeRepository.InsertAsync(new RegulationType(input.Name, input.CountryId));
        }

        public ListResultDto<string> GetTypes()
        {
            // Lists type names from every country, sorted. Names shared by types of different
            // countries appear once per type, because no de-duplication is done.
            var result = _regulationTypeRepository.GetAll().Select(x => x.Name)
                .OrderBy(x => x).ToList();
            return new ListResultDto<string>(ObjectMapper.Map<List<string>>(result));
        }

        #endregion

        #region IvaCondition
        /// <summary>
        /// IVA conditions are stored as regulation parameters under a type whose name contains
        /// "ivacondition", not in the IvaCondition repository.
        /// </summary>
        public ListResultDto<IvaConditionDto> GetIvaCondition(FilterInput input)
        {
            var result = new List<RegulationParameter>();

            //Obtener por filtro numérico siempre que exista
            if (input.IdFilter is not null && input.IdFilter > 0)
            {
                // The id branch loads any regulation parameter by id and does not check that it
                // belongs to the IVA type.
                result.Add(_regulationParameterRepository.Get((long)input.IdFilter));
                return new ListResultDto<IvaConditionDto>(ObjectMapper.Map<List<IvaConditionDto>>(result));
            }
            // Takes the first type whose lower-cased name contains "ivacondition" and eagerly
            // loads its parameters. They are then sorted by name in memory.
            result = _regulationTypeRepository.GetAllIncluding(x => x.RegulationParameters).
                FirstOrDefault(query => query.Name.ToLower().Contains("ivacondition"))
                .RegulationParameters.OrderBy(p => p.Name).ToList();
            if (!input.Filter.IsNullOrWhiteSpace())
            {
                // This text filter runs in memory and, unlike the other getters, is
                // case-sensitive: "resp" does not match "Responsable", but "Resp" does.
                return new ListResultDto<IvaConditionDto>(ObjectMapper.Map<List<IvaConditionDto>>
                    (result.Where(x => x.Name.Contains(input.Filter))));

            }
            return new ListResultDto<IvaConditionDto>(ObjectMapper.Map<List<IvaConditionDto>>(result));
        }
        #endregion

        #region Non-Editable


        /// <summary>
        /// Each getter in this region passes a fixed type name to GetParameters and returns its
        /// sorted names. When no type has that name, the call throws the UserFriendlyException from
        /// GetParameters.
        /// </summary>
        public ListResultDto<string> GetActividadAfip()
        {
            return GetParameters("ActividadAfip");          
        }

        public ListResultDto<string> GetIvaConditionNames()
        {
            // Matches the type name "IvaCondition" exactly, while GetIvaCondition finds its type
            // by a case-insensitive substring.
            return GetParameters("IvaCondition");            
        }

        public ListResultDto<string> GetConvenio()
        {
            return GetParameters("Convenio");            
        }

        public ListResultDto<string> GetActividadPH()
        {
            return GetParameters("ActividadPH");            
        }

        public ListResultDto<string> GetGanancias()
        {
            return GetParameters("Ganancias");            
        }

        public ListResultDto<string> GetIngresosBrutos()
        {
            return GetParameters("IngresosBrutos");            
        }

        public ListResultDto<string> GetReguladorAutorizante()
        {
            return GetParameters("ReguladorAutorizante");            
        }
       
        public ListResultDto<string> GetTipoPersoneriaJuridica()
        {
            return GetParameters("TipoPersoneriaJuridica");            
        }

        public ListResultDto<string> GetTipoSujetoObligadoPH()
        {
            return GetParameters("TipoSujetoObligadoPH");            
        }

        public ListResultDto<string> GetTipoSujetoObligadoPJ()
        {
            return GetParameters("TipoSujetoObligadoPJ");            
        }

        public ListResultDto<string> GetCaracterPep()
        {
            return GetParameters("CaracterPep");             
        }

        /// <summary>
        /// Returns every currency name in repository order with no filter or sort, unlike the
        /// parameter getters above.
        /// </summary>
        public ListResultDto<string> GetCurrenciesNames()
        {
            var query = _currencyRepository.GetAll().Select(x => x.Name).ToList();
            return new ListResultDto<string>(ObjectMapper.Map<List<string>>(query));
        }
               

        #endregion


    }
}
