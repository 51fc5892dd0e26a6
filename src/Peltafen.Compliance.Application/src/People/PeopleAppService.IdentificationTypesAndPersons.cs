/*
 * Application-service methods for the people module, all tied to the caller's tenant from
 * GetCurrentTenantIdOrCrash. They cover switching a person's principal domicilio, maintaining
 * identification types (create, edit, delete, restore, list), reading and changing the tenant's
 * people-sharing setting, and deleting, finding and loading persons for display and editing. Most
 * methods turn the request into a repository or DbContext query filtered by tenant, and map the
 * entities to DTOs with ObjectMapper. Several methods turn off ABP data filters in a using block
 * and add their own TenantId and IsDeleted conditions instead. The SharePeopleBetweenEmpresas
 * setting can only be changed while the tenant has no people, and FindPersonByIdentification reads
 * it to decide how persons are matched.
 */
using Abp.Application.Services.Dto;
using Abp.Application.Services;
using Microsoft.AspNetCore.Mvc;
using Abp.Timing;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq.Dynamic.Core;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Abp.Domain.Repositories;
using Abp.Authorization;
using Abp.MultiTenancy;
using Abp.UI;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.Domain.Uow;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Externals;
using Peltafen.Compliance.People.Settings;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        [HttpPost]
        [AbpAuthorize(new string[]
        {
            "People.Permissions.Domicilios.Edit",
            "People.Permissions.Suppliers.External"
        })]
        public async Task SetAsPrincipal(EntityDto<long> input)
        {
            // The tenant id is read first because every lookup below compares it against the
            // entity's TenantId.
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            Domicilio domicilio = await _domicilioRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

            // A missing domicilio, one from another tenant and one the caller may not edit all
            // give the same NotFound message, so the response does not reveal which check failed.
            if (domicilio == null || domicilio.TenantId != tenantId || !await CanEditDomiciliosOfAsync(domicilio.PersonId))
            {
                throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
            }

            // Loads every other domicilio of the same person still flagged principal. With
            // domicilios 5 (principal) and 8 for one person, calling with 8 loads 5 here, clears
            // it, and then flags 8, leaving exactly one principal for that person.
            var principalesActuales = await dbcntx.Domicilios.Where(x => x.Id != domicilio.Id && x.Principal && x.PersonId == domicilio.PersonId).ToListAsync();
            foreach (var principalActual in principalesActuales)
            {
                principalActual.Principal = false;
                await _domicilioRepository.UpdateAsync(principalActual);
            }

            // The target is flagged only after the others are cleared, so all of these changes are
            // saved together by the single SaveChangesAsync at the end.
            domicilio.Principal = true;
            await _domicilioRepository.UpdateAsync(domicilio);

            // Changing a domicilio also stamps the person's customer record, if one exists, with a
            // new modification time, so the change shows up on that record too.
            Customer customerEntity = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
            if (customerEntity != null)
            {
                customerEntity.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(customerEntity);
            }

            // The supplier record of the same person, if any, is stamped the same way.
            Supplier supplierEntity = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
            if (supplierEntity != null)
            {
                supplierEntity.SystemLastModificationTime = Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(supplierEntity);
            }

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions.ManageIdentificationType" })]
        public async Task<IdentificationTypeDto> CreateOrUpdateIdentificationType(IdentificationTypeEditInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            IdentificationType entity;
            // The MayHaveTenant and SoftDelete filters are off for the whole body, so both the
            // uniqueness check and the lookup see soft-deleted rows. The TenantId conditions in
            // the queries do the tenant scoping.
            using (CurrentUnitOfWork.DisableFilter(new string[]
            {
                AbpDataFilters.MayHaveTenant,
                AbpDataFilters.SoftDelete
            }))
            {
                // Validation runs before any change, so a duplicate name throws before anything is
                // written.
                await ValidateUniqueKey(tenantId, input);
                if (input.Id != null)
                {
                    // An update must find the row in the caller's tenant. A mismatched id throws
                    // NotFound instead of creating a new row.
                    entity = _identificationTypeRepository.FirstOrDefault(x => x.Id == input.Id && x.TenantId == tenantId);
                    if (entity == null)
                    {
                        throw new UserFriendlyException(L("IdentificationType.Msg.NotFound"));
                    }
                    entity.Name = input.Name;
                    entity = await _identificationTypeRepository.UpdateAsync(entity);
                }
                else
                {
                    entity = await _identificationTypeRepository.InsertAsync(new IdentificationType
                    {
                        TenantId = tenantId,
                        Name = input.Name,
                        IsDeleted = false
                    });
                }
                // Saving before mapping makes the store assign the Id of a new entity, so the
                // returned DTO carries it.
                await CurrentUnitOfWork.SaveChangesAsync();
                return ObjectMapper.Map<IdentificationTypeDto>(entity);
            }
        }

        /// <summary>
        /// Enforces one Name per tenant for identification types. When the caller uses it,
        /// soft-deleted rows are visible, so a deleted type still holds its name until it is
        /// restored or renamed.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, IdentificationTypeEditInput input)
        {
            if (input.Id != null)
            {
                // For an edit, the row being edited is excluded. Renaming type 3 to its own
                // current name passes, but renaming it to the name of type 4 throws Duplicated.
                var IdentificationType = await _identificationTypeRepository.FirstOrDefaultAsync(x => (x.Id != input.Id) && (x.Name == input.Name) && (x.TenantId == tenantId));
                if (IdentificationType != null)
                {
                    throw new UserFriendlyException(L("IdentificationType.Msg.Duplicated"));
                }
            }
            else
            {
                // For a create, any row in the tenant with the same name is a duplicate.
                var IdentificationType = await _identificationTypeRepository.FirstOrDefaultAsync(x => (x.Name == input.Name) && (x.TenantId == tenantId));
                if (IdentificationType != null)
                {
                    throw new UserFriendlyException(L("IdentificationType.Msg.Duplicated"));
                }
            }
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions.ManageIdentificationType" })]
        public async Task DeleteIdentificationType(EntityDto<long> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // The lookup matches TenantId itself, so turning off MustHaveTenant does not let a row
            // from another tenant through.
            using (CurrentUnitOfWork.DisableFilter(new string[] { AbpDataFilters.MustHaveTenant }))
            {
                IdentificationType entity = await _identificationTypeRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("IdentificationType.Msg.NotFound"));
                }
                // No SaveChangesAsync here. The delete is stored when the surrounding unit of work
                // completes. Rows keep an IsDeleted flag, which the restore and list methods rely
                // on.
                await _identificationTypeRepository.DeleteAsync(entity);
            }
        }

        [HttpGet]
        public async Task<IdentificationTypeEditInput> GetIdentificationTypeForEdit(EntityDto<long> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // As in the delete method, the explicit TenantId condition stands in for the disabled
            // tenant filter.
            using (CurrentUnitOfWork.DisableFilter(new string[] { AbpDataFilters.MustHaveTenant }))
            {
                IdentificationType IdentificationType = await _identificationTypeRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (IdentificationType == null)
                {
                    throw new UserFriendlyException(L("IdentificationType.Msg.NotFound"));
                }
                return ObjectMapper.Map<IdentificationTypeEditInput>(IdentificationType);
            }
        }

        [HttpGet]
        public async Task<ListResultDto<IdentificationTypeDto>> GetIdentificationTypes()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();
            // All filters stay on here, and the list is sorted by name with no paging, for use in
            // selection lists.
            List<IdentificationType> IdentificationTypes = await dbcntx.IdentificationTypes.AsNoTracking().Where(x => x.TenantId == tenantId).OrderBy(x => x.Name).ToListAsync();

            return new ListResultDto<IdentificationTypeDto>(ObjectMapper.Map<List<IdentificationTypeDto>>(IdentificationTypes));
        }

        [HttpPost]
        public async Task<PagedResultDto<IdentificationTypeDto>> GetIdentificationTypesForUIList(IdentificationTypeListInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();
            // SoftDelete is off so that deleted rows can be listed. The IsDeleted ==
            // ShowDeletedItems condition then shows either only active rows or only deleted rows,
            // never both.
            using (CurrentUnitOfWork.DisableFilter(new string[] { AbpDataFilters.MustHaveTenant, AbpDataFilters.SoftDelete }))
            {
                var query = dbcntx.IdentificationTypes
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Name.Contains(input.Filter));

                // The count is taken before sorting and paging, so it is the total number of
                // matching rows, not the size of the page.
                int totalCount = await query.CountAsync();

                // Sorting is a dynamic LINQ string applied as given. PageBy then skips and takes
                // according to the paging fields of the input.
                List<IdentificationType> IdentificationTypes = await query.OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<IdentificationTypeDto>(totalCount, ObjectMapper.Map<List<IdentificationTypeDto>>(IdentificationTypes));
            }
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions.ManageIdentificationType" })]
        public async Task RestoreDeletedIdentificationType(EntityDto<long> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // Only the SoftDelete filter is off, which is enough to find a deleted row by id
            // within the tenant.
            using (CurrentUnitOfWork.DisableFilter(new string[] { AbpDataFilters.SoftDelete }))
            {
                IdentificationType entity = await _identificationTypeRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("IdentificationType.Msg.NotFound"));
                }
                // Clearing the flag restores the row. The name-uniqueness check already counted
                // deleted rows, so restoring cannot create a duplicate name.
                entity.IsDeleted = false;
                await _identificationTypeRepository.UpdateAsync(entity);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        public async Task<PeopleSettingsEditDto> GetPeopleSettings()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // SharePeopleBetweenEmpresasDisabled is true as soon as the tenant has any person,
            // matching the rule that UpdatePeopleSettings enforces.
            var settings = new PeopleSettingsEditDto
            {
                SharePeopleBetweenEmpresas = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", tenantId),
                SharePeopleBetweenEmpresasDisabled = await dbcntx.People.AnyAsync(x => x.TenantId == tenantId)
            };

            return settings;
        }

        public async Task UpdatePeopleSettings(PeopleSettingsEditDto input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            var currentSharePeopleBetweenEmpresasConfig = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", tenantId);

            // Nothing is written when the requested value equals the stored one, even if people
            // exist. With people present, sending true when the setting is already true succeeds,
            // but sending false throws.
            if (currentSharePeopleBetweenEmpresasConfig != input.SharePeopleBetweenEmpresas)
            {
                if (await dbcntx.People.AnyAsync(x => x.TenantId == tenantId))
                {
                    throw new UserFriendlyException(L("Settings.Val.UnableToChangeSetting.SharePeopleBetweenEmpresa"));
                }
                // The setting is stored as the string "true" or "false" for this tenant.
                await SettingManager.ChangeSettingForTenantAsync(tenantId, "People.SharePeopleBetweenEmpresas", input.SharePeopleBetweenEmpresas ? "true" : "false");
            }
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions.Edit" })]
        public async Task DeletePerson(EntityDto<long> input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // The person must belong to the caller's tenant. Another tenant's id gives NotFound.
            Person entity = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            if (entity == null)
            {
                throw new UserFriendlyException(L("Person.Msg.NotFound"));
            }

            await _personRepository.DeleteAsync(entity);
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions" })]
        public async Task<PersonDto2> FindPersonByIdentification(FindPersonInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();

            // The sharing setting decides how a person is matched: shared people have no
            // EmpresaId, while unshared people belong to one empresa.
            bool bSharePeopleBetweenEmpresas = await GetBooleanSettingAsync("People.SharePeopleBetweenEmpresas", tenantId);

            PersonDto2 personDto = null;
            if (bSharePeopleBetweenEmpresas)
            {
                // In shared mode, input.EmpresaId is ignored and only persons with a null
                // EmpresaId match.
                Person person = await dbcntx.People
                    .AsNoTracking()
                    .FirstOrDefaultAsync(person => person.Identification == input.Identification &&
                                                   person.IdentificationTypeId == input.IdentificationTypeId &&
                                                   person.EmpresaId == null &&
                                                   person.TenantId == tenantId);

                personDto = ObjectMapper.Map<PersonDto2>(person);
            }
            else
            {
                // In unshared mode, EmpresaId must equal input.EmpresaId. A null input.EmpresaId
                // matches only persons with no empresa.
                Person person = await dbcntx.People
                    .AsNoTracking()
                    .FirstOrDefaultAsync(person => person.Identification == input.Identification &&
                                                   person.IdentificationTypeId == input.IdentificationTypeId &&
                                                   person.EmpresaId == input.EmpresaId &&
                                                   person.TenantId == tenantId);

                personDto = ObjectMapper.Map<PersonDto2>(person);
            }

            return personDto;
        }

        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions" })]
        public async Task<FullPagedResultDto<ExternalPersonListViewDto>> GetExternalPersonForUIList(PersonListInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            // All three filters are off, and the query conditions below apply tenant and deletion
            // scoping by hand.
            using (CurrentUnitOfWork.DisableFilter(new string[]{AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant}))
            {
                ComplianceDbContext dbcntx = DbContextProvider.GetDbContext();


                // The unfiltered total counts every row of the view for the tenant and deletion
                // state, ignoring the name and identification filters. It is returned alongside
                // the filtered count.
                int totalUnfilteredCount = await dbcntx.Set<ExternalPersonListView>().AsNoTracking().Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                  .CountAsync();

                int totalCount = totalUnfilteredCount;

                // The three flags exclude each other, so at most one WhereIf applies. Name and
                // identification together need both substring matches.
                bool hasNombre = input.Name.IsPresent() && !input.Identification.IsPresent();
                bool hasIdentification = !input.Name.IsPresent() && input.Identification.IsPresent();
                bool hasNombreAndIdentification = input.Name.IsPresent() && input.Identification.IsPresent();

                var query = dbcntx.Set<ExternalPersonListView>().AsNoTracking()
                  .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                  .WhereIf(hasNombre, x => x.Name.Contains(input.Name))
                  .WhereIf(hasIdentification, x => x.Identification.Contains(input.Identification))
                  .WhereIf(hasNombreAndIdentification, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification));

                // The filtered count is queried only when a name or identification filter is
                // present. Otherwise it equals the unfiltered total, which saves a second count.
                if (input.Name.IsPresent() || input.Identification.IsPresent())
                {
                    totalCount = await query.CountAsync();
                }

                var people = new List<ExternalPersonListView>();

                // With zero matches the page query is skipped and an empty list is mapped.
                if (totalCount > 0)
                {
                    people = await query
                        .TagWith("Hint: OPTION (RECOMPILE)")
                        .OrderBy(input.Sorting)
                        .PageBy(input).ToListAsync();
                }

                return new FullPagedResultDto<ExternalPersonListViewDto>(
                    totalCount,
                    totalUnfilteredCount,
                    ObjectMapper.Map<List<ExternalPersonListViewDto>>(people)
                );
            }
        }

        [HttpGet]
        [AbpAuthorize(new string[] { "People.Permissions" })]
        public async Task<PersonDto2> GetPerson2(long id)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();
            // The identification type, both empresa relations and the branch are loaded with the
            // person so the mapped DTO can include their data.
            Person person = await dbcntx.People
                    .AsNoTracking()
                    .Include(p => p.IdentificationType)
                    .Include(p => p.Empresa)
                    .Include(p => p.EmpresaTrans)
                    .Include(p => p.SucursalTrans)
                    .FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);

            if (person == null)
            {
                throw new UserFriendlyException(L("Person.Msg.NotFound"));
            }

            return ObjectMapper.Map<PersonDto2>(person);
        }

        [HttpGet]
        [AbpAuthorize(new string[] { "People.Permissions" })]
        public async Task<PersonEditDto> GetPersonForEdit(EntityDto<long> input)
        {
            PersonEditInput dto = null;
            SucursalDto[] sucursales = null;

            int tenantId = GetCurrentTenantIdOrCrash();
            ComplianceDbContext dbcntx = await DbContextProvider.GetDbContextAsync();
            // An id of zero or less means a new person: Item stays null and only the selection
            // lists are filled.
            if (input.Id > 0)
            {
                var entity = await dbcntx.People.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (entity == null)
                {
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));
                }

                dto = ObjectMapper.Map<PersonEditInput>(entity);
            }

            // Only active identification types and empresas of the tenant are offered, sorted by
            // name.
            var identificationypes = await dbcntx.IdentificationTypes.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
            var empresas = await dbcntx.Empresas.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();

            if (dto != null)
            {
                // Branches are loaded only when the edited person has an EmpresaTransId, and only
                // those of that empresa that are not deleted. For a new person, or one without
                // that value, Sucursales stays null.
                if (dto.EmpresaTransId.HasValue)
                {
                    var lSucursales = await dbcntx.Sucursales.AsNoTracking().Where(x => x.EmpresaId == dto.EmpresaTransId && !x.IsDeleted).OrderBy(x => x.Name).ToListAsync();
                    sucursales = ObjectMapper.Map<SucursalDto[]>(lSucursales);
                }
            }

            return new PersonEditDto
            {
                Item = dto,
                IdentificationTypes = ObjectMapper.Map<IdentificationTypeDto[]>(identificationypes),
                Empresas = ObjectMapper.Map<EmpresaDto[]>(empresas),
                Sucursales = sucursales,
            };
        }
    }
}
