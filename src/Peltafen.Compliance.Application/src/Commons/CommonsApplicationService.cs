/*
 * Serves tenant-scoped maintenance and lookup endpoints for five kinds of parameter data
 * (descriptive values, empresas, paises, provincias and sucursales), plus read-only country, state
 * and city lookups. Each create-or-update method reads the tenant id and runs the matching
 * ValidateUniqueKeyAsync overload. It then either loads and edits the tenant's row or inserts a
 * new one, and ends with SaveChangesAsync on the current unit of work. Rows are removed through
 * the repository, and the Recover methods bring them back by setting IsDeleted to false, so list,
 * validation and recover queries turn off the SoftDelete filter to reach those rows. Sucursal
 * methods also manage a headquarter flag per empresa: a branch inserted when the empresa has no
 * visible branch receives it, a flagged branch cannot be deleted, and SetSucursalAsHeadquarter
 * moves it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.DataBaseDescriptiveTables;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Parameterization.Dto.Geo;
using City = Peltafen.Compliance.Parameterization.Geo.City;
using Country = Peltafen.Compliance.Parameterization.Geo.Country;
using State = Peltafen.Compliance.Parameterization.Geo.State;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// Every query on tenant data filters on the id from GetCurrentTenantIdOrCrash as well as on
    /// Id, so an Id that belongs to another tenant behaves like a missing row and raises the
    /// NotFound message.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class CommonsApplicationService : ComplianceAppServiceBase, ICommonsApplicationService
    {
        /// <summary>
        /// Builds the grouped table list returned by GetDescriptiveTables, which is the only place
        /// it is used.
        /// </summary>
        private readonly DescriptiveTablesProvider _descriptiveTablesProvider;
        /// <summary>
        /// Country, State and City are read without any tenant condition, and they only feed the
        /// geographic selects used for sucursales.
        /// </summary>
        private readonly IRepository<Country, long> _countryRepository;
        private readonly IRepository<State, long> _stateRepository;
        private readonly IRepository<City, long> _cityRepository;
        /// <summary>
        /// Descriptive rows are grouped by PartitionKey, and a Description must be unique within
        /// one tenant and one partition.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        /// <summary>
        /// Empresa and Sucursal use the repository's default int key, so their endpoints take
        /// EntityDto rather than EntityDto&lt;long&gt;.
        /// </summary>
        private readonly IRepository<Empresa> _empresaRepository;        
        private readonly IRepository<Sucursal> _sucursalRepository;
        /// <summary>
        /// Pais and Provincia use long keys, and each Provincia points to its Pais through PaisId.
        /// </summary>
        private readonly IRepository<Pais, long> _paisRepository;        
        private readonly IRepository<Provincia, long> _provinciaRepository;

        public CommonsApplicationService(DescriptiveTablesProvider descriptiveTablesProvider,
            IRepository<Country, long> countryRepository, IRepository<State, long> stateRepository,
            IRepository<City, long> cityRepository, IRepository<Descriptive, long> descriptiveRepository, 
            IRepository<Empresa> empresaRepository, IRepository<Sucursal> sucursalRepository,
            IRepository<Pais, long> paisRepository, IRepository<Provincia, long> provinciaRepository)
        {
            // Every L(...) key in this class, such as "Empresa.Val.NotFound", is resolved against
            // the "Commons" localization source.
            LocalizationSourceName = "Commons";
            _descriptiveTablesProvider = descriptiveTablesProvider;
            _countryRepository = countryRepository;
            _stateRepository = stateRepository;
            _cityRepository = cityRepository;
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _paisRepository = paisRepository;
            _provinciaRepository = provinciaRepository;
        }

        #region Descriptivas

        /// <summary>
        /// Uniqueness is checked before the Id branch, so a duplicate description is rejected
        /// before the method looks for the target row. An update changes only Description and
        /// RiskLevel, and TenantId and PartitionKey keep their stored values. SaveChangesAsync runs
        /// before the mapping, so an inserted row's database-generated Id is present in the
        /// returned DTO.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<DescriptiveDto> CreateOrUpdateDescriptive(DescriptiveEditInput input)
        {
            //Se obtiene el TenantId actual
            var tenantId = GetCurrentTenantIdOrCrash();
            //Se valida por la clave unica
            await ValidateUniqueKeyAsync(tenantId, input);
            //La entidad a trabajar
            Descriptive entity;
            //Si tiene Id
            if (input.Id.HasValue)
            {
                //Se obtiene
                entity = _descriptiveRepository.FirstOrDefault(x => x.Id == input.Id && x.TenantId == tenantId);
                //Si la entdad es nula, es decir no existe
                if (entity == null)
                {
                    //Se genera una excepcion
                    throw new UserFriendlyException(L("Descriptive.Val.NotFound"));
                }
                //Se actualizan los campos descripcion y nivel de riesgo recibidos
                entity.Description = input.Description;
                entity.RiskLevel = input.RiskLevel;
                //Se actualiza la entidad
                entity = await _descriptiveRepository.UpdateAsync(entity);
            }
            //Si no tiene Id
            else
            {
                //Se inserta la entidad
                entity = await _descriptiveRepository.InsertAsync(new Descriptive()
                {
                    TenantId = tenantId,
                    Description = input.Description,
                    RiskLevel = input.RiskLevel,
                    PartitionKey = input.PartitionKey
                });
            }
            //Se almacenan los cambios
            await CurrentUnitOfWork.SaveChangesAsync();
            //Se mapea el objeto entidad al objeto DTO
            return ObjectMapper.Map<DescriptiveDto>(entity);
        }

        /// <summary>
        /// Looks for another row of the same tenant with the same Description and PartitionKey. On
        /// update the row's own Id is excluded, so saving it unchanged passes. Example: editing Id
        /// 5 with a description already held by Id 9 in the same partition throws Duplicated, while
        /// the same description in a different partition is accepted.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, DescriptiveEditInput input)
        {
            // With SoftDelete off, the search also sees deleted rows, so a deleted entry still
            // reserves its description and has to be recovered rather than recreated.
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                if (input.Id.HasValue)
                {
                    if (await _descriptiveRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.TenantId == tenantId && x.Description == input.Description && x.PartitionKey == input.PartitionKey) != null)
                    {
                        throw new UserFriendlyException(L("Descriptive.Val.Duplicated"));
                    }
                }
                else
                {
                    if (await _descriptiveRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Description == input.Description && x.PartitionKey == input.PartitionKey) != null)
                    {
                        throw new UserFriendlyException(L("Descriptive.Val.Duplicated"));
                    }
                }
            }
        }

        /// <summary>
        /// The SoftDelete filter stays on here, so a row that is already deleted is reported as
        /// NotFound. The tenant condition stops a caller from deleting another tenant's row by Id.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task DeleteDescriptive(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var entity = await _descriptiveRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Descriptive.Val.NotFound"));
            }

            // RecoverDeletedDescriptive later looks the row up by Id and clears IsDeleted, so it
            // expects this delete to leave the row in place.
            await _descriptiveRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Returns either active or deleted entries, never both, because IsDeleted must equal
        /// ShowDeletedItems; that is why the SoftDelete filter is turned off. Results are limited
        /// to one PartitionKey, can be narrowed by a substring of Description, and are sorted by
        /// Description without paging.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<DescriptiveDto[]> GetDescriptivesForList(DescriptiveListInput input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                var query = _descriptiveRepository
                    .GetAll()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems && x.PartitionKey == input.PartitionKey)
                    .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Description.Contains(input.Filter));

                return ObjectMapper.Map<DescriptiveDto[]>(await query
                    .OrderBy(x => x.Description).ToArrayAsync());
            }
        }

        /// <summary>
        /// Open to anonymous callers, but still limited to the current tenant. The SoftDelete
        /// filter stays on, so deleted entries never appear as choices, and a null or empty filter
        /// returns the whole partition.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<DescriptiveDto[]> GetDescriptivesForSelect(string partitionKey, string filter)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var query = _descriptiveRepository
                    .GetAll()
                    .Where(x => x.PartitionKey == partitionKey && x.TenantId == tenantId)
                    .WhereIf(!filter.IsNullOrEmpty(), x => x.Description.Contains(filter));

            return ObjectMapper.Map<DescriptiveDto[]>(await query
                .OrderBy(x => x.Description).ToArrayAsync());
        }

        /// <summary>
        /// Passes the tenant id to the provider and returns its groups unchanged.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<DescriptiveGroupDto[]> GetDescriptiveTables()
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            return await _descriptiveTablesProvider.GetDescriptiveTablesAsync(tenantId);
        }

        /// <summary>
        /// The filter must be off, because the row being recovered is soft-deleted and would
        /// otherwise not be found. Calling this on an active row only writes IsDeleted as false
        /// again.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task RecoverDeletedDescriptive(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var entity = await _descriptiveRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Descriptive.Val.NotFound"));
                }

                entity.IsDeleted = false;

                await _descriptiveRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion

        #region Empresas
        /// <summary>
        /// Unlike the descriptive path, every field is copied from the input through ObjectMapper
        /// instead of being assigned one by one.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<EmpresaDto> CreateOrUpdateEmpresa(EmpresaEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Runs before the Id branch, using Name within the tenant as the unique key.
            await ValidateUniqueKeyAsync(tenantId, input);

            Empresa empresa;
            if (input.Id.HasValue)
            {
                empresa = await _empresaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (empresa == null)
                {
                    throw new UserFriendlyException(L("Empresa.Val.NotFound"));
                }
                // Maps the input onto the loaded entity in place, so the update and the later save
                // act on that same tracked row.
                ObjectMapper.Map(input, empresa);
                // TenantId is set after the mapping, so the row stays in the caller's tenant
                // whatever the mapping copied.
                empresa.TenantId = tenantId;
                empresa = await _empresaRepository.UpdateAsync(empresa);
            }
            else
            {
                // A new entity is built from the input, and TenantId is then taken from the
                // current tenant rather than from the input.
                empresa = ObjectMapper.Map<Empresa>(input);
                empresa.TenantId = tenantId;
                empresa = await _empresaRepository.InsertAsync(empresa);
            }
            // Saving before the mapping fills in the generated Id of a newly inserted empresa.
            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<EmpresaDto>(empresa);
        }

        /// <summary>
        /// Name is unique per tenant, and deleted rows count too. Example: a deleted empresa named
        /// X blocks creating a new X until it is recovered; on update the empresa's own Id is
        /// excluded.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, EmpresaEditInput input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                if (input.Id.HasValue)
                {
                    if (await _empresaRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.TenantId == tenantId) != null)
                    {
                        throw new UserFriendlyException(L("Empresa.Val.Duplicated"));
                    }
                }
                else
                {
                    if (await _empresaRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.TenantId == tenantId) != null)
                    {
                        throw new UserFriendlyException(L("Empresa.Val.Duplicated"));
                    }
                }
            }
        }

        /// <summary>
        /// The filter stays on, so an empresa that is already deleted is reported as NotFound.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task DeleteEmpresa(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var entity = await _empresaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Empresa.Val.NotFound"));
            }

            await _empresaRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Reads one empresa of the current tenant. Deleted rows are hidden by the filter and raise
        /// NotFound.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<EmpresaDto> GetEmpresaForEdit(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var output = await _empresaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (output == null)
            {
                throw new UserFriendlyException(L("Empresa.Val.NotFound"));
            }

            return ObjectMapper.Map<EmpresaDto>(output);
        }

        /// <summary>
        /// Open to anonymous callers; returns the tenant's non-deleted empresas sorted by Name,
        /// without a filter or paging.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<EmpresaDto[]> GetEmpresasForSelect()
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var query = _empresaRepository
                    .GetAll()
                    .Where(x => x.TenantId == tenantId);

            return ObjectMapper.Map<EmpresaDto[]>(await query
                .OrderBy(x => x.Name).ToArrayAsync());
        }

        /// <summary>
        /// Shows either active or deleted empresas, following ShowDeletedItems, and can be narrowed
        /// by a substring of Name.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<PagedResultDto<EmpresaDto>> GetEmpresasForUIList(EmpresaListInput input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                var query = _empresaRepository
                    .GetAll()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));

                // The count is taken on the filtered query before paging, so the UI receives the
                // total number of matches. Example: 45 matches with SkipCount 20 and
                // MaxResultCount 10 return rows 21–30 with totalCount 45.
                var totalCount = await query.CountAsync();

                // OrderBy(input.Sorting) is the string form from System.Linq.Dynamic.Core, so
                // Sorting must name Empresa properties, and PageBy then applies the skip and take.
                var items = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<EmpresaDto>(totalCount, ObjectMapper.Map<List<EmpresaDto>>(items));
            }
        }

        /// <summary>
        /// The filter is turned off so that the deleted empresa can be found and reactivated.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task RecoverDeletedEmpresa(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var entity = await _empresaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Empresa.Val.NotFound"));
                }

                entity.IsDeleted = false;

                await _empresaRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion

        #region Pais
        /// <summary>
        /// The whole method runs with SoftDelete off. The Pais validation depends on this to see
        /// deleted rows, and the Id lookup below can also load a deleted pais, so a deleted pais
        /// can be edited without recovering it. Nothing is returned, unlike CreateOrUpdateEmpresa.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task CreateOrUpdatePais(PaisEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                await ValidateUniqueKeyAsync(tenantId, input);
                
                if (input.Id.HasValue)
                {
                    var pais = await _paisRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (pais == null)
                        throw new UserFriendlyException(L("Pais.Val.NotFound"));
                    
                    // The update copies these five fields from the input, and TenantId and
                    // IsDeleted keep their stored values.
                    pais.Name = input.Name;
                    pais.Swift = input.Swift;
                    pais.RiskLevel = input.RiskLevel;
                    pais.ParaisoFiscal = input.ParaisoFiscal;
                    pais.PaisNoColaborativoGAFI = input.PaisNoColaborativoGAFI;
                    
                    await _paisRepository.UpdateAsync(pais);
                }
                else
                {
                    // A new pais is stored with IsDeleted set to false and the current tenant's
                    // id.
                    await _paisRepository.InsertAsync(new Pais
                    {
                        TenantId = tenantId,
                        Name = input.Name,
                        Swift = input.Swift,
                        RiskLevel = input.RiskLevel,
                        ParaisoFiscal = input.ParaisoFiscal,
                        PaisNoColaborativoGAFI = input.PaisNoColaborativoGAFI,
                        IsDeleted = false
                    });
                }
                
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        
        /// <summary>
        /// This overload does not turn off the filter itself. It sees deleted rows only because
        /// CreateOrUpdatePais has already done so. A match on either Name or Swift counts as a
        /// duplicate. Example: if pais Id 3 has Swift S1, saving Id 8 with a new name but Swift S1
        /// throws. If Swift is null, EF Core's C# null semantics match it with any row whose Swift
        /// is also null.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, PaisEditInput input)
        {
            if (input.Id.HasValue)
            {
                if (await _paisRepository.CountAsync(x => x.Id != input.Id && x.TenantId == tenantId && (x.Name == input.Name || x.Swift == input.Swift)) > 0)
                    throw new UserFriendlyException(L("Pais.Val.Duplicated"));
            }
            else
            {
                if (await _paisRepository.CountAsync(x => x.TenantId == tenantId && (x.Name == input.Name || x.Swift == input.Swift)) > 0)
                    throw new UserFriendlyException(L("Pais.Val.Duplicated"));
            }
        }
        
        /// <summary>
        /// The filter stays on, so a pais that is already deleted is reported as NotFound.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task DeletePais(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var entity = await _paisRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
                throw new UserFriendlyException(L("Pais.Val.NotFound"));

            await _paisRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
        
        /// <summary>
        /// Returns PaisEditInput, the same shape CreateOrUpdatePais accepts, so the form can send
        /// it straight back. AsNoTracking is used because the entity is only read.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<PaisEditInput> GetPaisForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var output = await _paisRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (output == null)
                throw new UserFriendlyException(L("Pais.Val.NotFound"));

            return ObjectMapper.Map<PaisEditInput>(output);
        }
        
        /// <summary>
        /// Shows active or deleted paises according to ShowDeletedItems. A present filter matches a
        /// substring of either Name or Swift, and the count is taken before the sorted page is cut.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<PagedResultDto<PaisDto>> GetPaisesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var query = _paisRepository
                    .GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems).WhereIf(input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter) || x.Swift.Contains(input.Filter));

                var totalCount = await query.CountAsync();
                var items = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<PaisDto>(totalCount, ObjectMapper.Map<List<PaisDto>>(items));
            }
        }

        /// <summary>
        /// Open to anonymous callers. The explicit !IsDeleted condition keeps deleted paises out of
        /// the choices, and the results are sorted by Name.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<PaisDto[]> GetPaisesForSelect()
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var query = _paisRepository.GetAll().AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted);

            return ObjectMapper.Map<PaisDto[]>(await query.OrderBy(x => x.Name).ToArrayAsync());
        }
        
        /// <summary>
        /// The filter is off so the deleted pais can be found, and clearing IsDeleted makes it
        /// active again.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task RecoverPais(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var entity = await _paisRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Pais.Val.NotFound"));
                }

                entity.IsDeleted = false;

                await _paisRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        
        #endregion
        
        #region Provincias
        
        /// <summary>
        /// Follows the same pattern as CreateOrUpdatePais, with SoftDelete off for both validation
        /// and lookup. An update changes only Name and RiskLevel, and PaisId is set only when the
        /// provincia is inserted.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task CreateOrUpdateProvincia(ProvinciaEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                await ValidateUniqueKeyAsync(tenantId, input);
                
                if (input.Id.HasValue)
                {
                    var provincia = await _provinciaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (provincia == null)
                        throw new UserFriendlyException(L("Provincia.Val.NotFound"));
                    
                    provincia.Name = input.Name;
                    provincia.RiskLevel = input.RiskLevel;
                    
                    await _provinciaRepository.UpdateAsync(provincia);
                }
                else
                {
                    await _provinciaRepository.InsertAsync(new Provincia()
                    {
                        TenantId = tenantId,
                        PaisId = input.PaisId,
                        Name = input.Name,
                        RiskLevel = input.RiskLevel,
                        IsDeleted = false
                    });
                }
                
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        
        /// <summary>
        /// Name is unique within one pais of one tenant, and deleted rows count too, because the
        /// caller has turned off the filter. Example: Norte under pais 1 and Norte under pais 2 are
        /// both allowed, but a second Norte under pais 1 throws Duplicated.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, ProvinciaEditInput input)
        {
            if (input.Id.HasValue)
            {
                if (await _provinciaRepository.CountAsync(x => x.Id != input.Id && x.Name == input.Name && x.PaisId == input.PaisId && x.TenantId == tenantId) > 0)
                    throw new UserFriendlyException(L("Provincia.Val.Duplicated"));
            }
            else
            {
                if (await _provinciaRepository.CountAsync(x => x.Name == input.Name && x.PaisId == input.PaisId && x.TenantId == tenantId) > 0)
                    throw new UserFriendlyException(L("Provincia.Val.Duplicated"));
            }
        }
        
        /// <summary>
        /// The filter stays on, so a provincia that is already deleted is reported as NotFound.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task DeleteProvincia(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var entity = await _provinciaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
                throw new UserFriendlyException(L("Provincia.Val.NotFound"));

            await _provinciaRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }
        
        /// <summary>
        /// Returns the edit shape that CreateOrUpdateProvincia accepts, read without tracking.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<ProvinciaEditInput> GetProvinciaForEdit(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var output = await _provinciaRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (output == null)
                throw new UserFriendlyException(L("Provincia.Val.NotFound"));

            return ObjectMapper.Map<ProvinciaEditInput>(output);
        }
        
        /// <summary>
        /// Lists the provincias of one pais only, showing either active or deleted rows according
        /// to ShowDeletedItems. The total is counted before the sort and page are applied.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<PagedResultDto<ProvinciaDto>> GetProvinciasForList(ProvinciaListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var query = _provinciaRepository
                    .GetAll().AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.PaisId == input.PaisId && x.IsDeleted == input.ShowDeletedItems).WhereIf(input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter));

                var totalCount = await query.CountAsync();
                var items = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<ProvinciaDto>(totalCount,
                    ObjectMapper.Map<List<ProvinciaDto>>(items));
            }
        }

        /// <summary>
        /// Open to anonymous callers; returns every non-deleted provincia of the given pais sorted
        /// by Name, without paging, wrapped in a ListResultDto.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<ListResultDto<ProvinciaDto>> GetProvinciasForSelect(long paisId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var result = await _provinciaRepository
                .GetAll().AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.PaisId == paisId)
                .OrderBy(x => x.Name).ToListAsync();

            return new ListResultDto<ProvinciaDto>(ObjectMapper.Map<List<ProvinciaDto>>(result));
        }
        
        /// <summary>
        /// The filter is turned off so that the deleted provincia can be found and reactivated.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task RecoverProvincia(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var entity = await _provinciaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Provincia.Val.NotFound"));
                }

                entity.IsDeleted = false;

                await _provinciaRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion

        #region Sucursales
        /// <summary>
        /// The validation runs first and turns off the filter itself, while the rest of the method
        /// runs with SoftDelete on. An update maps every input field onto the loaded branch and
        /// then resets TenantId to the current tenant.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<SucursalDto> CreateOrUpdateSucursal(SucursalEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            await ValidateUniqueKeyAsync(tenantId, input);

            Sucursal sucursal;
            if (input.Id.HasValue)
            {
                sucursal = await _sucursalRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (sucursal == null)
                {
                    throw new UserFriendlyException(L("Sucursal.Val.NotFound"));
                }
                ObjectMapper.Map(input, sucursal);
                sucursal.TenantId = tenantId;
                sucursal = await _sucursalRepository.UpdateAsync(sucursal);
            }
            else
            {
                // Counts the empresa's branches with the SoftDelete filter on, so deleted branches
                // are not counted. Example: when an empresa's only branch has been deleted, the
                // next branch inserted is made headquarter.
                var count = await _sucursalRepository.GetAll().Where(x => x.EmpresaId == input.EmpresaId && x.TenantId == tenantId).CountAsync();
                if (count == 0)
                {
                    // The flag is set on the input before the mapping below, so it reaches the new
                    // entity through the mapping; when other branches exist, the caller's value is
                    // left as it is.
                    input.Headquarter = true;
                }
                sucursal = ObjectMapper.Map<Sucursal>(input);
                sucursal.TenantId = tenantId;
                sucursal = await _sucursalRepository.InsertAsync(sucursal);
            }

            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<SucursalDto>(sucursal);
        }

        /// <summary>
        /// A branch Name is unique within one empresa of one tenant, including deleted branches. On
        /// update the branch's own Id is excluded, so saving it unchanged passes.
        /// </summary>
        private async Task ValidateUniqueKeyAsync(int tenantId, SucursalEditInput input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                if (input.Id.HasValue)
                {
                    if (await _sucursalRepository.FirstOrDefaultAsync(x => x.Id != input.Id && x.Name == input.Name && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId) != null)
                    {
                        throw new UserFriendlyException(L("Sucursal.Val.Duplicated"));
                    }
                }
                else
                {
                    if (await _sucursalRepository.FirstOrDefaultAsync(x => x.Name == input.Name && x.EmpresaId == input.EmpresaId && x.TenantId == tenantId) != null)
                    {
                        throw new UserFriendlyException(L("Sucursal.Val.Duplicated"));
                    }
                }
            }
        }

        /// <summary>
        /// The filter stays on, so a branch that is already deleted is reported as NotFound.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task DeleteSucursal(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var entity = await _sucursalRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("Sucursal.Val.NotFound"));
            }

            // The headquarter branch cannot be deleted. Another branch must first be made
            // headquarter with SetSucursalAsHeadquarter, which clears this flag.
            if (entity.Headquarter)
            {
                throw new UserFriendlyException(L("Sucursal.Val.DeleteHeadquarterConstrained"));
            }
            await _sucursalRepository.DeleteAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Geographic lookup open to anonymous callers with no tenant condition; returns the cities
        /// of one state sorted by Name.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<ListResultDto<CityDto>> GetCities(long stateId)
        {
            var results = await _cityRepository
                .GetAll().Where(x => x.StateId == stateId)
                .OrderBy(x => x.Name).ToListAsync();

            return new ListResultDto<CityDto>(ObjectMapper.Map<List<CityDto>>(results));
        }

        /// <summary>
        /// A null or empty filter returns every country, and otherwise countries whose Name
        /// contains the filter, sorted by Name.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<CountryDto[]> GetCountriesForSelect(string filter)
        {
            var query = _countryRepository.GetAll()
                    .WhereIf(!filter.IsNullOrEmpty(), x => x.Name.Contains(filter));

            return ObjectMapper.Map<CountryDto[]>(await query
                .OrderBy(x => x.Name).ToArrayAsync());
        }

        /// <summary>
        /// Returns the states of one country sorted by Name, with no tenant condition, for the
        /// second level of the geographic selects.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<ListResultDto<StateDto>> GetStates(long countryId)
        {
            var results = await _stateRepository
                .GetAll().Where(x => x.CountryId == countryId)
                .OrderBy(x => x.Name).ToListAsync();

            return new ListResultDto<StateDto>(ObjectMapper.Map<List<StateDto>>(results));
        }

        /// <summary>
        /// Open to anonymous callers; returns the tenant's non-deleted branches of one empresa
        /// sorted by Name.
        /// </summary>
        [HttpGet]
        [AbpAllowAnonymous]
        public async Task<SucursalDto[]> GetSucursalesForSelect(long empresaId)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var query = _sucursalRepository
                    .GetAll()
                    .Where(x => x.EmpresaId == empresaId && x.TenantId == tenantId);

            return ObjectMapper.Map<SucursalDto[]>(await query
                .OrderBy(x => x.Name).ToArrayAsync());
        }

        /// <summary>
        /// Shows either active or deleted branches of one empresa, following ShowDeletedItems.
        /// Country, State and City are loaded with Include in the same query so the mapping can
        /// read them.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<PagedResultDto<SucursalDto>> GetSucursalesForUIList(SucursalListInput input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                var query = _sucursalRepository.GetAll()
                    .Include(x => x.Country)
                    .Include(x => x.State)
                    .Include(x => x.City)
                    .Where(x => x.EmpresaId == input.EmpresaId && x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(!input.Filter.IsNullOrEmpty(), x => x.Name.Contains(input.Filter));
                
                // Counted before paging so the total covers every matching branch, not just the
                // returned page.
                var totalCount = await query.CountAsync();

                var items = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<SucursalDto>(totalCount, ObjectMapper.Map<List<SucursalDto>>(items));
            }
        }

        /// <summary>
        /// Builds the edit form model. An Id of zero or less means a new branch, so Sucursal is
        /// null and only Countries is filled. For an existing branch, the States and Cities lists
        /// follow its stored CountryId and StateId so the selects can show the current values.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task<SucursalEditDto> GetSucursalForEdit(EntityDto input)
        {
            Sucursal sucursal = null;
            // The tenant lookup and the NotFound check happen only for a positive Id.
            if (input.Id > 0)
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                sucursal = await _sucursalRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (sucursal == null)
                {
                    throw new UserFriendlyException(L("Sucursal.Val.NotFound"));
                }
            }

            var model = new SucursalEditDto
            {
                Sucursal = sucursal == null ? null : ObjectMapper.Map<SucursalDto>(sucursal),
                Countries = ObjectMapper.Map<CountryDto[]>(await _countryRepository.GetAll().OrderBy(x => x.Name).ToArrayAsync())
            };

            // Example: a branch with CountryId 4 and StateId 12 gets the states of country 4 and
            // the cities of state 12. A branch with no StateId gets no Cities list.
            if (sucursal != null)
            {
                if (sucursal.CountryId.HasValue)
                {
                    model.States = ObjectMapper.Map<StateDto[]>(await _stateRepository.GetAll()
                        .Where(x => x.CountryId == sucursal.CountryId).OrderBy(x => x.Name).ToArrayAsync());
                }

                if (sucursal.StateId.HasValue)
                {
                    model.Cities = ObjectMapper.Map<CityDto[]>(await _cityRepository.GetAll()
                        .Where(x => x.StateId == sucursal.StateId).OrderBy(x => x.Name).ToArrayAsync());
                }
            }

            return model;
        }

        /// <summary>
        /// The filter is turned off so the deleted branch can be found, and clearing IsDeleted
        /// makes it active again.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task RecoverDeletedSucursal(EntityDto input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var entity = await _sucursalRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Sucursal.Val.NotFound"));
                }

                entity.IsDeleted = false;

                await _sucursalRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Runs with SoftDelete off, so both the chosen branch and the current headquarter are
        /// found even when deleted. Clearing the old flag and setting the new one are stored by a
        /// single SaveChangesAsync.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("Commons.Parametrization")]
        public async Task SetSucursalAsHeadquarter(EntityDto input)
        {
            using (CurrentUnitOfWork.DisableFilter("SoftDelete"))
            {
                var tenantId = GetCurrentTenantIdOrCrash();
                var sucursal = await _sucursalRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (sucursal == null)
                {
                    throw new UserFriendlyException(L("Sucursal.Val.NotFound"));
                }

                // The current headquarter is searched within the chosen branch's own empresa and
                // tenant, so the flag never moves between empresas.
                var headquarter = await _sucursalRepository.FirstOrDefaultAsync(x => x.Headquarter == true && x.EmpresaId == sucursal.EmpresaId && x.TenantId == sucursal.TenantId);
                
                // When the chosen branch is already the headquarter, its flag is not cleared, and
                // the assignment below simply sets it again.
                if (headquarter != null && headquarter.Id != sucursal.Id)
                {
                    headquarter.Headquarter = false;
                    await _sucursalRepository.UpdateAsync(headquarter);
                }

                sucursal.Headquarter = true;
                await _sucursalRepository.UpdateAsync(sucursal);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
        #endregion
    }
}
