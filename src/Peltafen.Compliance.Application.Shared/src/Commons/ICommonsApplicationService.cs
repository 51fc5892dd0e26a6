/*
 * Declares one service for several shared tables: descriptives, empresas, paises, provincias and
 * sucursales, plus lookups of countries, states and cities.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using System.Threading.Tasks;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;

namespace Peltafen.Compliance.Commons
{
    public interface ICommonsApplicationService : IApplicationService
    {
        /// <summary>
        /// Descriptives have create-or-update, delete, recover, a list of tables, a list query, and
        /// a select list narrowed by a partition key and a text filter.
        /// </summary>
        Task<DescriptiveDto> CreateOrUpdateDescriptive(DescriptiveEditInput input);
        Task DeleteDescriptive(EntityDto input);
        Task<DescriptiveGroupDto[]> GetDescriptiveTables();
        Task<DescriptiveDto[]> GetDescriptivesForList(DescriptiveListInput input);
        Task<DescriptiveDto[]> GetDescriptivesForSelect(string partitionKey, string filter);
        Task RecoverDeletedDescriptive(EntityDto input);

        /// <summary>
        /// Empresa ids are int through EntityDto, and a deleted empresa has a matching recover
        /// call.
        /// </summary>
        Task<EmpresaDto> CreateOrUpdateEmpresa(EmpresaEditInput input);
        Task DeleteEmpresa(EntityDto input);
        Task<EmpresaDto> GetEmpresaForEdit(EntityDto input);
        Task<EmpresaDto[]> GetEmpresasForSelect();
        Task<PagedResultDto<EmpresaDto>> GetEmpresasForUIList(EmpresaListInput input);
        Task RecoverDeletedEmpresa(EntityDto input);

        /// <summary>
        /// Pais and provincia ids are long through EntityDto&lt;long&gt;, unlike the int ids of
        /// descriptives, empresas and sucursales, and their recover calls omit the word Deleted.
        /// </summary>
        Task CreateOrUpdatePais(PaisEditInput input);
        Task DeletePais(EntityDto<long> input);
        Task<PaisEditInput> GetPaisForEdit(EntityDto<long> input);
        /// <summary>
        /// The list input carries a name filter, paging, sorting and a choice to show deleted
        /// items.
        /// </summary>
        Task<PagedResultDto<PaisDto>> GetPaisesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);
        Task<PaisDto[]> GetPaisesForSelect();
        Task RecoverPais(EntityDto<long> input);

        Task CreateOrUpdateProvincia(ProvinciaEditInput input);
        Task DeleteProvincia(EntityDto<long> input);
        Task<ProvinciaEditInput> GetProvinciaForEdit(EntityDto<long> input);
        Task<PagedResultDto<ProvinciaDto>> GetProvinciasForList(ProvinciaListInput input);
        /// <summary>
        /// Provincias for selection are narrowed by a long pais id.
        /// </summary>
        Task<ListResultDto<ProvinciaDto>> GetProvinciasForSelect(long paisId);
        Task RecoverProvincia(EntityDto<long> input);

        /// <summary>
        /// Sucursal calls sit beside geographic lookups: states by a long country id and cities by
        /// a long state id.
        /// </summary>
        Task<SucursalDto> CreateOrUpdateSucursal(SucursalEditInput input);
        Task DeleteSucursal(EntityDto input);
        Task<ListResultDto<CityDto>> GetCities(long stateId);
        Task<CountryDto[]> GetCountriesForSelect(string filter);
        Task<PagedResultDto<SucursalDto>> GetSucursalesForUIList(SucursalListInput input);
        Task<SucursalEditDto> GetSucursalForEdit(EntityDto input);
        Task<ListResultDto<StateDto>> GetStates(long countryId);
        /// <summary>
        /// Sucursales for selection are narrowed by an empresa id, linking the two groups.
        /// </summary>
        Task<SucursalDto[]> GetSucursalesForSelect(long empresaId);
        Task RecoverDeletedSucursal(EntityDto input);
        /// <summary>
        /// Marking a sucursal as headquarter takes only its id.
        /// </summary>
        Task SetSucursalAsHeadquarter(EntityDto input);
    }
}
