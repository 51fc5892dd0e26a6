/*
 * Exposes tenant-scoped HTTP endpoints for reading a person, managing the person's activity links
 * (PersonActividad) and reading or deleting suppliers. Each endpoint first takes the current
 * tenant id and compares it with every record it looks up. A record from another tenant is
 * reported with the same localized not-found UserFriendlyException as a missing one. Every change
 * to an activity link also stamps SystemLastModificationTime on the person's customer and supplier
 * rows when they exist, and one SaveChangesAsync then writes everything together. Several methods
 * lift the soft-delete filter so that deleted rows can be found, listed, recovered or
 * hard-deleted. The create and set-principal paths clear the person's other principal flags before
 * marking one link principal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Net.Mime;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using AutoMapper.Internal.Mappers;
using iText.Kernel.Pdf;
using iText.Layout;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using System.Transactions;
using Castle.Core.Logging;
using Hangfire;
using Microsoft.AspNetCore.Hosting;
using Newtonsoft.Json;
using Abp.BackgroundJobs;
using Abp.Timing;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {

        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<PersonViewerDto> GetPersonViewer(long id)
        {

            // The tenant id is part of the lookup, so a person id belonging to another tenant
            // yields the same not-found error as an unknown id.
            var tenantId = GetCurrentTenantIdOrCrash();


            // Read-only query that eager-loads the four navigations, so that mapping to PersonDto2
            // below has them filled without further queries.
            var person = await (await DbContextProvider.GetDbContextAsync()).People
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

            var dto = new PersonViewerDto
            {
                Person = ObjectMapper.Map<PersonDto2>(person)
            };



            // Every registered IPersonInformationService contributes in turn, and a null result is
            // skipped. If one service throws, the loop stops and the exception propagates after
            // the finally block runs.
            var services = IocManager.Instance.ResolveAll<IPersonInformationService>();
            try
            {
                foreach (var service in services)
                {
                    var info = await service.GetPersonInformationAsync(tenantId, person.Id);
                    if (info != null)
                    {
                        dto.Others.Add(info);
                    }
                }
            }
            finally
            {
                // The instances are released in reverse order of resolution inside finally, so
                // they are released even when a service call fails.
                for (var index = services.Length - 1; index >= 0; index--)
                {
                    IocManager.Instance.Release(services[index]);
                }
            }

            return dto;
        }




        [HttpPost]
        [AbpAuthorize("People.Permissions.Edit")]
        public async Task RecoverDeletedPerson(EntityDto<long> input)
        {

            var tenantId = GetCurrentTenantIdOrCrash();


            // With the soft-delete filter on, the lookup would never return the deleted row that
            // is to be restored. A person that is not deleted is found too and saved with the same
            // cleared fields.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {

                var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (person == null)
                {
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));
                }



                // All three soft-delete fields are reset together, so the row no longer carries a
                // deletion time or deleter once it is live again.
                person.IsDeleted = false;
                person.DeletionTime = null;
                person.DeleterUserId = null;
                await _personRepository.UpdateAsync(person);
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        [HttpPost]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task CreatePersonActividad(PersonActividadEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            // With the filter off, every query in this block also sees soft-deleted links. A
            // deleted link to the same activity therefore counts as a duplicate and blocks a new
            // one.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var exists = await dbcntx.PersonActividad.AnyAsync(x => x.TenantId == tenantId && x.PersonId == input.PersonId && x.ActividadId == input.ActividadId);
                if (exists)
                {
                    throw new UserFriendlyException(L("PersonActividad.Msg.Duplicated"));
                }

                // The lookup is by id only and the tenant is compared afterwards, so another
                // tenant's person gives the same not-found error. The duplicate check above runs
                // first, so a duplicate reports Duplicated even when the person does not exist.
                var person = await _personRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.PersonId);

                if (person == null || person.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));
                }

                // If the person has no link at all, deleted ones included, the new link is forced
                // to be principal. For example, a first link sent with Principal false is stored
                // as true.
                if (!(await dbcntx.PersonActividad.AnyAsync(x => x.TenantId == tenantId && x.PersonId == input.PersonId)))
                {
                    input.Principal = true;
                }
                if (input.Principal)
                {
                    // Existing principal links are loaded tracked and set to false before the
                    // insert, so the new link is left as the person's only principal among those
                    // loaded.
                    var otherPrincipals = await dbcntx.PersonActividad.Where(x => x.TenantId == tenantId && x.Principal && x.PersonId == input.PersonId).ToListAsync();

                    foreach (var principal in otherPrincipals)
                    {
                        principal.Principal = false;
                        await _personActividadRepository.UpdateAsync(principal);
                    }
                }


                await _personActividadRepository.InsertAsync(new PersonActividad
                {
                    TenantId = tenantId,
                    PersonId = input.PersonId,
                    ActividadId = input.ActividadId,
                    Principal = input.Principal
                });

                // The customer and supplier rows for the person, when present, get the truncated
                // current time. This lets a change to the activities show up as a change to those
                // rows.
                var dbCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == person.Id);
                if (dbCustomer != null)
                {
                    dbCustomer.SystemLastModificationTime = Clock.Now.Truncate();
                    await _customerRepository.UpdateAsync(dbCustomer);
                }

                var dbSupplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == person.Id);
                if (dbSupplier != null)
                {
                    dbSupplier.SystemLastModificationTime = Clock.Now.Truncate();
                    await _supplierRepository.UpdateAsync(dbSupplier);
                }

                // A single save commits the cleared principals, the new link and both timestamps
                // together.
                await CurrentUnitOfWork.SaveChangesAsync();

            }
        }

        [HttpPost]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task DeletePersonActividad(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The soft-delete filter stays on here, so an already deleted link reads as not found.
            // The tenant is checked on the loaded row rather than in the query.
            var actividad = await _personActividadRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (actividad == null || actividad.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("PersonActividad.Msg.NotFound"));
            }

            // This goes through the repository's normal delete, unlike HardDeletePersonActividad.
            // The principal flag is not changed.
            await _personActividadRepository.DeleteAsync(actividad);

            var dbCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
            if (dbCustomer != null)
            {
                dbCustomer.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(dbCustomer);
            }

            var dbSupplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
            if (dbSupplier != null)
            {
                dbSupplier.SystemLastModificationTime = Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(dbSupplier);
            }


            await CurrentUnitOfWork.SaveChangesAsync();
        }


        [HttpGet]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task<PersonActividadEditDto> GetPersonActividadForEdit(EntityDto<long> input)
        {
            // Item stays null when input.Id is zero or negative. The caller then receives only the
            // activity options, as for creating a new link.
            PersonActividadEditInput dto = null;
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();

            if (input.Id > 0)
            {
                var item = await dbcntx.PersonActividad
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                if (item == null)
                {
                    throw new UserFriendlyException(L("PersonActividad.Msg.NotFound"));
                }

                dto = ObjectMapper.Map<PersonActividadEditInput>(item);
            }


            // The options are the tenant's Descriptives under the "People.Actividad" partition.
            // Deleted ones are excluded explicitly and the array comes back unordered.
            var actividades = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.Actividad" && x.TenantId == tenantId && !x.IsDeleted)
                .ToArrayAsync();



            return new PersonActividadEditDto
            {
                Item = dto,
                Actividades = ObjectMapper.Map<DescriptiveDto[]>(actividades)
            };
        }

        [HttpPost]
        [AbpAuthorize("People.Permissions")]
        public async Task<PagedResultDto<PersonActividadDto>> GetPersonActividadForList(PersonActividadListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync();

            // The filter is lifted so that the IsDeleted comparison below decides visibility. The
            // person is found even if it is soft-deleted.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.PersonId && x.TenantId == tenantId);
                if (person == null)
                {
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));
                }

                // IsDeleted must equal ShowDeletedItems, so a page lists either live links or
                // deleted ones, never both. A present Filter narrows the results by a substring of
                // the activity description.
                var query = dbcntx.PersonActividad
                    .AsNoTracking()
                    .Include(x => x.Actividad)
                    .Where(x => x.PersonId == person.Id && x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Actividad.Description.Contains(input.Filter));



                // The count is taken before paging, so totalCount is the full filtered total
                // rather than the page size.
                var totalCount = await query.CountAsync();

                // Results are sorted by description, and PageBy then skips and takes from the
                // input. For example, SkipCount 20 with MaxResultCount 10 returns the 21st to 30th
                // links.
                var items = await query.OrderBy(x => x.Actividad.Description).PageBy(input).ToListAsync();

                return new PagedResultDto<PersonActividadDto>(totalCount, ObjectMapper.Map<System.Collections.Generic.List<PersonActividadDto>>(items));
            }
        }


        [HttpPost]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task HardDeletePersonActividad(EntityDto<long?> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The filter is lifted so that a soft-deleted link can also be removed for good. A
            // null input.Id matches no row and ends in not-found.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                try
                {
                    var actividad = await _personActividadRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                    if (actividad == null || actividad.TenantId != tenantId)
                    {
                        throw new UserFriendlyException(L("PersonActividad.Msg.NotFound"));
                    }

                    // Removes the row physically rather than flagging it, so it cannot be
                    // recovered afterwards.
                    await _personActividadRepository.HardDeleteAsync(actividad);

                    var dbCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
                    if (dbCustomer != null)
                    {
                        dbCustomer.SystemLastModificationTime = Clock.Now.Truncate();
                        await _customerRepository.UpdateAsync(dbCustomer);
                    }

                    var dbSupplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
                    if (dbSupplier != null)
                    {
                        dbSupplier.SystemLastModificationTime = Clock.Now.Truncate();
                        await _supplierRepository.UpdateAsync(dbSupplier);
                    }

                    // The save sits inside the try, so a database refusal surfaces here as a
                    // DbUpdateException. The not-found UserFriendlyException is not a
                    // DbUpdateException and passes through both catch clauses.
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
                catch (DbUpdateException e) when (e.IsConstraintException())
                {
                    // A constraint violation, such as the link still being referenced elsewhere,
                    // becomes a friendly message. Any other DbUpdateException is rethrown by the
                    // next clause.
                    throw new UserFriendlyException(L("PersonActividad.Msg.DeleteConstrained"));
                }
                catch (DbUpdateException e)
                {
                    e.ReThrow();
                }
            }
        }


        [HttpPost]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task RecoverPersonActividad(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The filter is lifted so the deleted link can be found. A link that is not deleted is
            // found too and passes through with the same fields cleared.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var actividad = await _personActividadRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (actividad == null || actividad.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("PersonActividad.Msg.NotFound"));
                }

                // Only the soft-delete fields are reset. A restored link keeps whatever Principal
                // value it had.
                actividad.IsDeleted = false;
                actividad.DeletionTime = null;
                actividad.DeleterUserId = null;
                await _personActividadRepository.UpdateAsync(actividad);

                var dbCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
                if (dbCustomer != null)
                {
                    dbCustomer.SystemLastModificationTime = Clock.Now.Truncate();
                    await _customerRepository.UpdateAsync(dbCustomer);
                }

                var dbSupplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
                if (dbSupplier != null)
                {
                    dbSupplier.SystemLastModificationTime = Clock.Now.Truncate();
                    await _supplierRepository.UpdateAsync(dbSupplier);
                }

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        [HttpPost]
        [AbpAuthorize("People.Permissions.PersonActividad.Edit")]
        public async Task SetPersonActividadAsPrincipal(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();


            // There is no filter scope here, so a soft-deleted link reads as not found and cannot
            // be made principal.
            var actividad = await _personActividadRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (actividad == null || actividad.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("PersonActividad.Msg.NotFound"));
            }

            // The chosen link is excluded by its id so that it is not cleared and re-set. Every
            // other principal link of the same person is turned off before this one is turned on.
            var otherPrincipals = await dbcntx.PersonActividad.Where(x => x.Id != actividad.Id && x.PersonId == actividad.PersonId && x.Principal).ToListAsync();
            foreach (var principal in otherPrincipals)
            {
                principal.Principal = false;
                await _personActividadRepository.UpdateAsync(principal);
            }


            // The chosen link is marked principal after the others are cleared. The one save below
            // writes both changes together.
            actividad.Principal = true;
            await _personActividadRepository.UpdateAsync(actividad);

            var dbCustomer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
            if (dbCustomer != null)
            {
                dbCustomer.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(dbCustomer);
            }

            var dbSupplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == actividad.PersonId);
            if (dbSupplier != null)
            {
                dbSupplier.SystemLastModificationTime = Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(dbSupplier);
            }

            await CurrentUnitOfWork.SaveChangesAsync();

        }

        /// <summary>
        /// Soft-deletes a supplier of the current tenant and, unless a customer still uses it, the
        /// person behind it.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.Edit")]

        public async Task DeleteSupplier(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The tenant is part of the query, so a supplier of another tenant reads as not found.
            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (supplier == null)
            {
                throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
            }

            var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == supplier.PersonId);
            // The person is deleted only when no customer row references it, so a person who is
            // both customer and supplier survives. With the soft-delete filter on, deleted
            // customers do not count.
            if (person != null && !await _customerRepository.GetAll().AnyAsync(x => x.PersonId == supplier.PersonId))
            {
                await _personRepository.DeleteAsync(person);
            }
            // The supplier is deleted in both cases. There is no explicit save here; the change is
            // written when the surrounding unit of work completes.
            await _supplierRepository.DeleteAsync(supplier);

        }


        /// <summary>
        /// Either of the two supplier permissions is enough to read a supplier, but an external
        /// user reads only the supplier linked to them. The person and their identification type
        /// come loaded with it.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions.Suppliers", "People.Permissions.Suppliers.External")]
        public async Task<SupplierDto> GetSupplier(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The query is tenant-bound and eager-loads the person together with the person's
            // identification type for the mapped result.
            var supplier = await (await DbContextProvider.GetDbContextAsync()).Suppliers
                .AsNoTracking()
                .Include(x => x.Person)
                .ThenInclude(x => x.IdentificationType)
                .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

            // The permission check runs only when the caller is not the supplier's linked external
            // user. For example, a caller holding only the External permission who asks for
            // another user's supplier gets not-found. A holder of "People.Permissions.Suppliers"
            // can read any supplier of the tenant.
            if (supplier == null || (supplier.ExternalUserId != AbpSession.UserId
                && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers")))
            {
                throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
            }

            return ObjectMapper.Map<SupplierDto>(supplier);

        }
    }
}
