/*
 * Provides tenant-scoped create, edit, soft-delete, recover, lookup and paged-list operations for
 * SosCuenta records and for the SosCuentaPerson links that attach people to a cuenta. Every public
 * method first resolves the current tenant through GetCurrentTenantOrCrash, and every query adds
 * TenantId, so an id belonging to another tenant is reported as not found. The CreateOrUpdate
 * methods call an overloaded ValidateUniqueKey before touching any entity, with the soft-delete
 * filter disabled so deleted rows still count toward uniqueness. The edit-screen methods return
 * the item together with lookup lists, which are read from Descriptive rows selected by
 * PartitionKey. The list methods count the filtered query before paging, so the total covers all
 * matches.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using System.Linq;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.SosModule.Universal;
using System;
using System.Collections.Generic;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People;
using Abp.Domain.Repositories;

namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// The class is marked for the tenant side and guarded by the "Sos.Tenant" permission, which
    /// ABP checks before any of these methods runs.
    /// </summary>
    [MultiTenancySide(MultiTenancySides.Tenant)]
    [AbpAuthorize("Sos.Tenant")]
    public class SosUniversalApplicationService : SosApplicationServiceBase, ISosUniversalApplicationService
    {
        /// <summary>
        /// Descriptive rows hold the lookup values for account type, relation type and signer type.
        /// They are told apart only by their PartitionKey string.
        /// </summary>
        private readonly IRepository<Descriptive, long> _descriptiveRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Person, long> _personRepository;
        private readonly IRepository<SosCuenta, long> _sosCuentaRepository;
        private readonly IRepository<SosCuentaPerson, long> _sosCuentaPersonRepository;

        public SosUniversalApplicationService(
            IRepository<Descriptive, long> descriptiveRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Person, long> personReposiory,
            IRepository<SosCuenta, long> sosCuentaRepository,
            IRepository<SosCuentaPerson, long> sosCuentaPersonRepository
            )
        {
            _descriptiveRepository = descriptiveRepository;
            _empresaRepository = empresaRepository;
            _personRepository = personReposiory;
            _sosCuentaRepository = sosCuentaRepository;
            _sosCuentaPersonRepository = sosCuentaPersonRepository;

        }

        /// <summary>
        /// An input with an Id edits the existing cuenta, and an input without one creates a
        /// cuenta. Both paths copy the same eight editable fields, and the change is saved before
        /// the using block ends.
        /// </summary>
        [HttpPost]
        public async Task CreateOrUpdateCuenta(SosCuentaEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // The soft-delete filter is off so that the uniqueness check and the edit lookup both
            // see deleted rows. A deleted cuenta can therefore still be edited, and a new one
            // cannot reuse the key of a deleted one.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {

                // Validation runs before any entity is changed or added, so a duplicate throws and
                // nothing is saved.
                await ValidateUniqueKey(tenantId, input);

                if (input.Id.HasValue)//Edit
                {
                    // Because TenantId is part of the predicate, an id that exists only for
                    // another tenant falls through to the NotFound message.
                    var entity = await _sosCuentaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (entity == null)
                    {
                        throw new UserFriendlyException(L("SosCuenta.Msg.NotFound"));
                    }

                    entity.NumeroCuenta = input.NumeroCuenta;
                    entity.TipoCuentaId = input.TipoCuentaId;
                    entity.EmpresaId = input.EmpresaId;
                    entity.Nombre = input.Nombre;
                    entity.FechaApertura = input.FechaApertura;
                    entity.LimiteDescubierto = input.LimiteDescubierto;
                    entity.PerfilTransaccional = input.PerfilTransaccional;
                    entity.PerfilDocumental = input.PerfilDocumental;

                    await _sosCuentaRepository.UpdateAsync(entity);
                }
                else //Create
                {
                    // TenantId is taken from the current tenant, not from the input.
                    await _sosCuentaRepository.InsertAsync(new SosCuenta()
                    {
                        TenantId = tenantId,
                        NumeroCuenta = input.NumeroCuenta,
                        TipoCuentaId = input.TipoCuentaId,
                        EmpresaId = input.EmpresaId,
                        Nombre = input.Nombre,
                        FechaApertura = input.FechaApertura,
                        LimiteDescubierto = input.LimiteDescubierto,
                        PerfilTransaccional = input.PerfilTransaccional,
                        PerfilDocumental = input.PerfilDocumental                   
                    }
                    );
                }

                // Saving here flushes the change inside this method, so database errors surface
                // now rather than when the unit of work completes.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The unique key is NumeroCuenta + TipoCuentaId + EmpresaId within one tenant. On edit,
        /// the row's own Id is excluded. For example, saving id 5 with unchanged values matches
        /// only id 5 and passes, but if id 7 already holds those three values, Duplicated is
        /// thrown.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosCuentaEditInput input)
        {
            if (input.Id.HasValue) //Edition
            {

                if (await _sosCuentaRepository.GetAll().AnyAsync(x => x.Id != input.Id &&
                    x.NumeroCuenta == input.NumeroCuenta &&
                    x.TipoCuentaId == input.TipoCuentaId &&
                    x.EmpresaId == input.EmpresaId &&
                    x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosCuenta.Msg.Duplicated"));
                }
            }
            else //Creation
            {
                if (await _sosCuentaRepository.GetAll().AnyAsync(x =>
                    x.NumeroCuenta == input.NumeroCuenta &&
                    x.TipoCuentaId == input.TipoCuentaId &&
                    x.EmpresaId == input.EmpresaId &&
                    x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosCuenta.Msg.Duplicated"));
                }
            }
        }

        /// <summary>
        /// The soft-delete filter is not disabled here, so a cuenta that is already deleted is
        /// reported as NotFound instead of being deleted again.
        /// </summary>
        [HttpPost]
        public async Task DeleteCuenta(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var entity = await _sosCuentaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("SosCuenta.Msg.NotFound"));
            }
            await _sosCuentaRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// The read is untracked and loads Empresa and TipoCuenta, so the mapped SosCuentaDto has
        /// its related data available. A missing or foreign id throws NotFound rather than
        /// returning null.
        /// </summary>
        public async Task<SosCuentaDto> GetCuenta(long id)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var model = await _sosCuentaRepository.GetAll()
                .AsNoTracking()
                .Include(p => p.Empresa)
                .Include(p => p.TipoCuenta)
                .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);
            if (model == null)
            {
                throw new UserFriendlyException(L("SosCuenta.Msg.NotFound"));
            }
            return ObjectMapper.Map<SosCuentaDto>(model);
        }

        [HttpGet]
        public async Task<SosCuentaEditDto> GetCuentaForEdit(EntityDto<long> input)
        {
            // Item stays null when Id is 0, which is the new-cuenta case, so the caller still
            // receives the lookup lists.
            SosCuentaEditInput dto = null;
            var tenantId = GetCurrentTenantOrCrash();
            if (input.Id != 0)
            {
                var model = await _sosCuentaRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (model == null)
                {
                    throw new UserFriendlyException(L("SosCuenta.Msg.NotFound"));
                }
                dto = ObjectMapper.Map<SosCuentaEditInput>(model);
            }

            // Account types are the non-deleted Descriptive rows whose PartitionKey is
            // "Sos.TipoCuenta", sorted by Description for display.
            var tiposCuenta = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoCuenta" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            // Non-deleted empresas of the tenant, sorted by Name.
            var empresas = await _empresaRepository.GetAll().AsNoTracking()
            .Where(x => x.TenantId == tenantId && !x.IsDeleted)
            .OrderBy(x => x.Name)
            .ToArrayAsync();

            return new SosCuentaEditDto
            {
                Item = dto,
                Empresas = ObjectMapper.Map<EmpresaDto[]>(empresas),
                TiposCuenta = ObjectMapper.Map<DescriptiveDto[]>(tiposCuenta)
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<SosCuentaDto>> GetCuentasForList(SosCuentaListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            // With the filter off, ShowDeletedItems decides the result exactly: true lists only
            // deleted cuentas and false lists only active ones, never both.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var query = _sosCuentaRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.TipoCuenta)
                    .Include(x => x.Empresa)
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x =>
                        x.NumeroCuenta.Contains(input.Filter) ||
                        x.Nombre.Contains(input.Filter));

                // The count is taken before sorting and paging, so TotalCount is the number of all
                // matching rows, not the size of the page.
                var totalCount = await query.CountAsync();

                var entitiesDb = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<SosCuentaDto>(totalCount,
                    ObjectMapper.Map<List<SosCuentaDto>>(entitiesDb)
                );
            }

        }
        [HttpPost]
        public async Task RecoverCuenta(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // The filter must be off, otherwise a soft-deleted cuenta could not be found to
            // recover.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var entity = await _sosCuentaRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("SosCuenta.Msg.NotFound"));
                }
                // The three soft-delete fields are cleared together so the row looks as it did
                // before deletion.
                entity.IsDeleted = false;
                entity.DeletionTime = null;
                entity.DeleterUserId = null;
                await _sosCuentaRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// On edit, only the relation type, signer type and relation date change. CuentaId and
        /// PersonId are set only when the link is created.
        /// </summary>
        [HttpPost]
        public async Task CreateOrUpdateCuentaPerson(SosCuentaPersonEditInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {

                // This call resolves to the SosCuentaPersonEditInput overload, which checks the
                // cuenta–person pair.
                await ValidateUniqueKey(tenantId, input);

                if (input.Id.HasValue)//Edit
                {
                    var entity = await _sosCuentaPersonRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (entity == null)
                    {
                        throw new UserFriendlyException(L("SosCuentaPerson.Msg.NotFound"));
                    }
                                       
                    entity.TipoRelacionId = input.TipoRelacionId;
                    entity.TipoFirmanteId = input.TipoFirmanteId;
                    entity.FechaAltaRelacion = input.FechaAltaRelacion;


                    await _sosCuentaPersonRepository.UpdateAsync(entity);
                }
                else //Create
                {   
                    await _sosCuentaPersonRepository.InsertAsync(new SosCuentaPerson()
                    {
                        TenantId = tenantId,
                        CuentaId = input.CuentaId,
                        PersonId = input.PersonId,
                        TipoRelacionId = input.TipoRelacionId,
                        TipoFirmanteId = input.TipoFirmanteId,
                        FechaAltaRelacion = input.FechaAltaRelacion,
                    }
                    );
                }

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// The key is CuentaId + PersonId within a tenant, so a person can be linked to a given
        /// cuenta only once. Because the caller disables the soft-delete filter, deleted links also
        /// block a new one. On edit, the row's own Id is excluded.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, SosCuentaPersonEditInput input)
        {
            if (input.Id.HasValue) //Edition
            {
                if (await _sosCuentaPersonRepository.GetAll().AnyAsync(x => x.Id != input.Id &&                    
                    x.CuentaId == input.CuentaId &&
                    x.PersonId == input.PersonId &&
                    x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosCuentaPerson.Msg.Duplicated"));
                }
            }
            else //Creation
            {
                if (await _sosCuentaPersonRepository.GetAll().AnyAsync(x => 
                    x.CuentaId == input.CuentaId &&
                    x.PersonId == input.PersonId &&
                    x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("SosCuentaPerson.Msg.Duplicated"));
                }
            }
        }

        /// <summary>
        /// As with DeleteCuenta, the filter is not disabled here, so a link that is already deleted
        /// is reported as NotFound.
        /// </summary>
        [HttpPost]
        public async Task DeleteCuentaPerson(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            var entity = await _sosCuentaPersonRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (entity == null)
            {
                throw new UserFriendlyException(L("SosCuentaPerson.Msg.NotFound"));
            }
            await _sosCuentaPersonRepository.DeleteAsync(entity);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Returns the tenant's non-deleted persons who have no link to input.CuentaId, paged and
        /// sorted by name.
        /// </summary>
        [HttpPost]
        public async Task<PagedResultDto<PersonDto2>> GetAvailablePersonsForCuenta(SosCuentaPersonListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // This query is not executed on its own. EF composes it into the Any subquery
                // below. Because the soft-delete filter is off, soft-deleted links also exclude a
                // person, which matches the uniqueness rule that would reject relinking them.
                var inquery = _sosCuentaPersonRepository.GetAll()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.CuentaId == input.CuentaId);

                var query = _personRepository.GetAll()
                        .AsNoTracking()
                        .Include(x => x.IdentificationType)
                        .Where(x => x.TenantId == tenantId && !x.IsDeleted && !inquery.Any(cp => cp.PersonId == x.Id))
                        .WhereIf(input.Filter.IsPresent(), x =>
                            x.Name.Contains(input.Filter) ||
                            x.Identification.Contains(input.Filter)
                            );

                var totalCount = await query.CountAsync();

                // The order is fixed by Name, and input.Sorting is not used here.
                var entitiesDb = await query
                    .OrderBy(p => p.Name)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<PersonDto2>(totalCount,
                    ObjectMapper.Map<List<PersonDto2>>(entitiesDb)
                );
            }

        }

        [HttpGet]
        public async Task<SosCuentaPersonEditDto> GetCuentaPersonForEdit(EntityDto<long> input)
        {
            // Item stays null for Id 0, the new-link case, while both lookup lists are still
            // loaded.
            SosCuentaPersonEditInput dto = null;
            var tenantId = GetCurrentTenantOrCrash();
            if (input.Id != 0)
            {
                // Person is included so that the mapping to the edit input has the linked person
                // loaded.
                var model = await _sosCuentaPersonRepository.GetAll()
                    .AsNoTracking()
                    .Include(p => p.Person)
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (model == null)
                {
                    throw new UserFriendlyException(L("SosCuentaPerson.Msg.NotFound"));
                }
                dto = ObjectMapper.Map<SosCuentaPersonEditInput>(model);
            }

            // Relation types and signer types come from Descriptive rows under two separate
            // PartitionKeys, each excluding deleted rows and sorted by Description.
            var tiposRelacion = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoRelacionCuentaPerson" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();

            var tiposFirmante = await _descriptiveRepository.GetAll().AsNoTracking()
                .Where(x => x.PartitionKey == "Sos.TipoFirmanteCuentaPerson" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToArrayAsync();
            
            return new SosCuentaPersonEditDto
            {
                Item = dto,
                TiposRelacion = ObjectMapper.Map<DescriptiveDto[]>(tiposRelacion),
                TiposFirmante = ObjectMapper.Map<DescriptiveDto[]>(tiposFirmante)
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<SosCuentaPersonDto>> GetCuentaPersonForList(SosCuentaPersonListInput input)
        {
            var tenantId = GetCurrentTenantOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // The list is limited to one cuenta. With the filter off, ShowDeletedItems selects
                // either only deleted links or only active ones. The text filter matches only the
                // person's Name.
                var query = _sosCuentaPersonRepository.GetAll()
                    .AsNoTracking()
                    .Include(x => x.Cuenta)
                    .Include(x => x.Person)
                    .Include(x => x.TipoRelacion)
                    .Include(x => x.TipoFirmante)
                    .Where(x => x.TenantId == tenantId && x.CuentaId == input.CuentaId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Person.Name.Contains(input.Filter));

                // The count is taken before paging so the total covers every matching link.
                var totalCount = await query.CountAsync();

                var entitiesDb = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<SosCuentaPersonDto>(totalCount,
                    ObjectMapper.Map<List<SosCuentaPersonDto>>(entitiesDb)
                );
            }

        }

        /// <summary>
        /// Physically removes a link, including one that is already soft-deleted, because the
        /// filter is off.
        /// </summary>
        [HttpPost]
        public async Task HardDeleteCuentaPerson(EntityDto<long?> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // The NotFound exception is not a DbUpdateException, so it passes through this
                // catch unchanged.
                try
                {
                    var entity = await _sosCuentaPersonRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (entity == null)
                    {
                        throw new UserFriendlyException(L("SosCuentaPerson.Msg.NotFound"));
                    }

                    await _sosCuentaPersonRepository.HardDeleteAsync(entity);
                }
                catch (DbUpdateException ex)
                {
                    // A constraint violation becomes the localized DeleteConstrained message, and
                    // any other DbUpdateException is rethrown by ReThrow.
                    if (ex.IsConstraintException())
                    {
                        throw new UserFriendlyException(L("SosCuentaPerson.Msg.DeleteConstrained"));
                    }

                    ex.ReThrow();
                }
            }
        }

        [HttpPost]
        public async Task RecoverCuentaPerson(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantOrCrash();
            // The filter must be off so that the soft-deleted link can be found.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var entity = await _sosCuentaPersonRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("SosCuentaPerson.Msg.NotFound"));
                }
                // Clearing all three soft-delete fields restores the link as active, so it appears
                // again in lists with ShowDeletedItems false.
                entity.IsDeleted = false;
                entity.DeletionTime = null;
                entity.DeleterUserId = null;
                await _sosCuentaPersonRepository.UpdateAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

    }
}
