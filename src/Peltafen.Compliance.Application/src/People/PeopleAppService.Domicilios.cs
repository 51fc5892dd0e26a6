/*
 * Manages the addresses (Domicilio rows) and customer documents of a person within the current
 * tenant: it creates, updates, lists, soft-deletes, hard-deletes and restores them. Each mutating
 * method first resolves the tenant and loads the target. It rejects a target from another tenant
 * with a "not found" message, and for addresses it also does so when CanEditDomiciliosOfAsync
 * refuses the caller. After an address changes, the customer and supplier linked to the same
 * person get a new SystemLastModificationTime before the unit of work is saved, so those parent
 * records show a change. Listing and recovery lift the soft-delete filter so that deleted rows can
 * be read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.UI;
using Abp.Timing;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.People.Suppliers;


namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService
    {
        /// <summary>
        /// Restores a soft-deleted customer document by clearing its deletion markers, then stamps
        /// the owning customer as modified.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Documents.Edit")]
        public async Task RecoverCustomerDocument (EntityDto<long> input)
          
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // With the soft-delete filter on, the repository would not return the deleted document
            // that is meant to be restored.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var document = await _customerDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

                // A document of another tenant gets the same message as a missing one, so the
                // caller cannot tell the two cases apart.
                if (document == null || document.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("CustomerDocument.Msg.NotFound"));
                }

                // All three fields are cleared so the row carries no leftover deletion time or
                // deleting user once it is live again.
                document.IsDeleted = false;
                document.DeletionTime = null;
                document.DeleterUserId = null;

                await _customerDocumentRepository.UpdateAsync(document);

                var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == document.CustomerId);
                // The customer is stamped with the truncated clock time because one of its
                // documents changed, even though the customer row itself did not.
                customer.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(customer);

                // Flushes the document and customer updates while the soft-delete filter scope is
                // still open.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Pages a person's customer documents. It first finds the customer for that person in the
        /// current tenant, then queries that customer's documents.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions")]
        public  async Task<PagedResultDto<CustomerDocumentDto>> GetCustomerDocumentsForListFromPersonId(long personId, CustomerDocumentListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync(); 

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // The customer is only read for its Id, so it is loaded without change tracking.
                Customer customer = await dbcntx.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.PersonId == personId && x.TenantId == tenantId); 
                if (customer == null)
                {
                    throw new UserFriendlyException(L("Customer.Msg.NotFound"));
                }
                // Because IsDeleted must equal ShowDeletedItems, a page holds either only deleted
                // or only live documents, never both. For example, ShowDeletedItems true lists
                // just the deleted ones, which is why the filter is lifted.
                var query = dbcntx.CustomerDocuments.AsNoTracking()
                    .Include(x => x.Customer)
                    .Include(x => x.DocumentType)
                    .Where(x => x.CustomerId == customer.Id && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Description.Contains(input.Filter));

                // The count is taken before paging, so it covers every match. For example, 45
                // matches with a page size of 10 give totalCount 45 and 10 entities.
                var totalCount = await query.CountAsync();

                // Sorting is a Dynamic LINQ string from the input, applied before PageBy so that
                // pages follow one stable order.
                var entities = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<CustomerDocumentDto>(totalCount, ObjectMapper.Map<List<CustomerDocumentDto>>(entities));
            }
        }

        /// <summary>
        /// An external supplier user reaches only the addresses of its own supplier's person; the
        /// address edit permission reaches every person's.
        /// </summary>
        private async Task<bool> CanEditDomiciliosOfAsync(long personId)
        {
            // The permission is checked first. Because of the short-circuit ||, the supplier query
            // runs only for callers without it, and it passes when the caller is the external user
            // of a supplier tied to personId.
            return await PermissionChecker.IsGrantedAsync("People.Permissions.Domicilios.Edit")
                || await _supplierRepository.GetAll().AnyAsync(x => x.PersonId == personId && x.ExternalUserId == AbpSession.UserId);
        }

        /// <summary>
        /// Either listed permission admits the caller; CanEditDomiciliosOfAsync then limits a
        /// caller without the edit permission to the person of its own supplier.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task<DomicilioDto> CreateOrUpdateDomicilio(DomicilioEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync();

            // The duplicate check runs on the input as given, before the person is loaded or the
            // caller is checked against it.
            await ValidateUniqueKey(tenantId, input);

            var person = await _personRepository.GetAll()
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == input.PersonId);
            // A missing person, a person of another tenant and a person the caller may not edit
            // all yield the same message.
            if (person == null || person.TenantId != tenantId || !await CanEditDomiciliosOfAsync(person.Id))
            {
                throw new UserFriendlyException(L("Person.Msg.NotFound"));
            }

            Domicilio domicilio;

            // A non-null Id means update; a null Id means insert.
            if (input.Id != null)
            {
                domicilio = await _domicilioRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

                // The address must belong to the person named in the input, so an Id cannot be
                // used to edit another person's address through this person.
                if (domicilio == null || domicilio.TenantId != tenantId || domicilio.PersonId != person.Id)
                {
                    throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
                }

                // Principal is not copied on update, so this path never changes which address is
                // principal.
                domicilio.Calle = input.Calle;
                domicilio.CalleNumero = input.CalleNumero;
                domicilio.Piso = input.Piso;
                domicilio.Departamento = input.Departamento;
                domicilio.CodigoPostal = input.CodigoPostal;
                domicilio.PaisId = input.PaisId;
                domicilio.ProvinciaId = input.ProvinciaId;
                domicilio.Localidad = input.Localidad;
                domicilio.Telefono = input.Telefono;
                domicilio.Tipo = input.Tipo;
                domicilio.RiskLevel = input.RiskLevel;
                domicilio.TripleFrontera = input.TripleFrontera;
                domicilio.NIF = input.NIF;
                domicilio.NIFReference = input.NIFReference;

                domicilio = await _domicilioRepository.UpdateAsync(domicilio);
            }
            else
            {
                // The first address of a person is always stored as principal. For example, a
                // person with no addresses and input.Principal false gets Principal true; later
                // addresses keep the value sent.
                var any = await dbcntx.Domicilios.AnyAsync(x => x.PersonId == input.PersonId && x.TenantId == tenantId);
                if (!any)
                    input.Principal = true;

                domicilio = await _domicilioRepository.InsertAsync(new Domicilio
                {
                    TenantId = tenantId,
                    PersonId = input.PersonId,
                    Calle = input.Calle,
                    CalleNumero = input.CalleNumero,
                    Piso = input.Piso,
                    Departamento = input.Departamento,
                    CodigoPostal = input.CodigoPostal,
                    PaisId = input.PaisId,
                    ProvinciaId = input.ProvinciaId,
                    Localidad = input.Localidad,
                    Telefono = input.Telefono,
                    Principal = input.Principal,
                    Tipo = input.Tipo,
                    RiskLevel = input.RiskLevel,
                    TripleFrontera = input.TripleFrontera,
                    NIF = input.NIF,
                    NIFReference = input.NIFReference
                });
            }

            // The customer and supplier of the person, when they exist, are stamped so that they
            // show a change in their addresses.
            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == person.Id);
            if (customer != null)
            {
                customer.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(customer);
            }
            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == person.Id);
            if (supplier != null)
            {
                supplier.SystemLastModificationTime = Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(supplier);
            }
            // The changes are saved before mapping, so a database-generated Id of a newly inserted
            // address can be filled in on the entity that is returned.
            await CurrentUnitOfWork.SaveChangesAsync();

            return ObjectMapper.Map<DomicilioDto>(domicilio);
        }

        /// <summary>
        /// An address counts as a duplicate when another address of the same person and tenant has
        /// the same Calle, CalleNumero, PaisId and ProvinciaId. Piso, Departamento and the other
        /// fields are not compared, so two flats on one street number clash.
        /// </summary>
        private async Task ValidateUniqueKey(int tenantId, DomicilioEditInput input)
        {
            // On update the address's own row is excluded, so saving it without changing the key
            // fields does not report it as a duplicate of itself.
            if (input.Id != null)
            {
                if (await
                        _domicilioRepository.FirstOrDefaultAsync(x =>
                            x.Id != input.Id 
                            && x.PersonId == input.PersonId
                            && x.Calle == input.Calle
                            && x.CalleNumero == input.CalleNumero
                            && x.PaisId == input.PaisId
                            && x.ProvinciaId == input.ProvinciaId
                            && x.TenantId == tenantId) !=
                    null)
                {
                    throw new UserFriendlyException(L("Domicilio.Msg.Duplicated"));
                }
            }
            else
            {
                // On insert every existing address of the person is compared, since there is no
                // own row to exclude.
                if (await
                        _domicilioRepository.FirstOrDefaultAsync(x =>
                            x.PersonId == input.PersonId
                            && x.Calle == input.Calle
                            && x.CalleNumero == input.CalleNumero
                            && x.PaisId == input.PaisId
                            && x.ProvinciaId == input.ProvinciaId
                            && x.TenantId == tenantId) !=
                    null)
                {
                    throw new UserFriendlyException(L("Domicilio.Msg.Duplicated"));
                }
            }
        }

        /// <summary>
        /// Deletes an address through DeleteAsync, the counterpart of HardDeleteDomicilio;
        /// RecoverDomicilio undoes it by clearing IsDeleted.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task DeleteDomicilio(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var domicilio = await _domicilioRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (domicilio == null || domicilio.TenantId != tenantId || !await CanEditDomiciliosOfAsync(domicilio.PersonId))
            {
                throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
            }

            await _domicilioRepository.DeleteAsync(domicilio);
            
            // The deleted entity is still in memory, so its PersonId can still be used to find the
            // customer and supplier to stamp.
            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
            if (customer != null)
            {
                customer.SystemLastModificationTime = Clock.Now.Truncate();
                await _customerRepository.UpdateAsync(customer);
            }
            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
            if (supplier != null)
            {
                supplier.SystemLastModificationTime = Clock.Now.Truncate();
                await _supplierRepository.UpdateAsync(supplier);
            }
            await CurrentUnitOfWork.SaveChangesAsync(); 
        }


        /// <summary>
        /// Builds the edit form. An Id of zero or less gives an empty form with only the country
        /// list; a positive Id loads the address with its person, identification type, country and
        /// province.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task<DomicilioEditDto> GetDomicilioForEdit(EntityDto<long> input)
        {
            Domicilio domicilio = null;

            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync();

            if (input.Id > 0)
            {
                // The tenant is part of the query itself, so an address of another tenant simply
                // comes back null.
                domicilio = await dbcntx.Domicilios
                    .AsNoTracking()
                    .Include(x => x.Person)
                    .ThenInclude(x => x.IdentificationType)
                    .Include(x => x.Pais)
                    .Include(x => x.Provincia)
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (domicilio == null || !await CanEditDomiciliosOfAsync(domicilio.PersonId))
                {
                    throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
                }
            }

            // Countries are limited to the tenant's non-deleted ones and sorted by name for the
            // picker.
            var model = new DomicilioEditDto()
            {
                Domicilio = domicilio == null ? null : ObjectMapper.Map<DomicilioDto>(domicilio),
                Paises =
                    ObjectMapper.Map<Commons.PaisDto[]>(
                        await dbcntx.Paises.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsDeleted).OrderBy(x => x.Name)
                            .ToArrayAsync()),
            };

            // Provinces are loaded only for the country of an existing address; for a new form
            // Provincias keeps its default value.
            if (domicilio != null)
            {
                model.Provincias =
                    ObjectMapper.Map<Commons.ProvinciaDto[]>(
                        await dbcntx.Provincias.AsNoTracking()
                            .Where(x => x.PaisId == domicilio.PaisId)
                            .OrderBy(x => x.Name)
                            .ToArrayAsync());
            }

            return model;
        }

        /// <summary>
        /// Pages the addresses of one person after checking that the person is in the tenant and
        /// that the caller may edit it.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task<PagedResultDto<DomicilioDto>> GetDomiciliosForList(DomicilioListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == input.PersonId && x.TenantId == tenantId);
                if (person == null || !await CanEditDomiciliosOfAsync(person.Id))
                {
                    throw new UserFriendlyException(L("Person.Msg.NotFound"));
                }

                // As with documents, IsDeleted must equal ShowDeletedItems, so a page shows either
                // deleted or live addresses. Only Calle is searched by the filter text.
                var query = dbcntx.Domicilios
                    .AsNoTracking()
                    .Include(x => x.Person)
                    .ThenInclude(x => x.IdentificationType)
                    .Include(x => x.Pais)
                    .Include(x => x.Provincia)
                    .Where(x => x.PersonId == person.Id && x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(input.Filter.IsPresent(), x => x.Calle.Contains(input.Filter));

                // The count is taken before PageBy, so totalCount covers all matches and not just
                // the current page.
                var totalCount = await query.CountAsync();

                var entities = await query
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<DomicilioDto>(totalCount, ObjectMapper.Map<List<DomicilioDto>>(entities));
            }
        }
        /// <summary>
        /// Removes an address row for good, including one already soft-deleted, since the filter is
        /// lifted. The Id is a nullable long here, unlike the other methods.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task HardDeleteDomicilio(EntityDto<long?> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                // The try block also wraps SaveChangesAsync, because that is where the database
                // reports a rejected delete.
                try
                {
                    var domicilio = await _domicilioRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                    if (domicilio == null || domicilio.TenantId != tenantId || !await CanEditDomiciliosOfAsync(domicilio.PersonId))
                    {
                        throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
                    }

                    await _domicilioRepository.HardDeleteAsync(domicilio);
                    
                    var customer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
                    if (customer != null)
                    {
                        customer.SystemLastModificationTime = Clock.Now.Truncate();
                        await _customerRepository.UpdateAsync(customer);
                    }
                    var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
                    if (supplier != null)
                    {
                        supplier.SystemLastModificationTime = Clock.Now.Truncate();
                        await _supplierRepository.UpdateAsync(supplier);
                    }
                    await CurrentUnitOfWork.SaveChangesAsync();
                }
                catch (DbUpdateException ex)
                {

                    // When IsConstraintException classifies the failure as a constraint violation,
                    // the caller gets a readable message; any other database error is thrown again
                    // through ReThrow.
                    if (ex.IsConstraintException())
                    {
                        throw new UserFriendlyException(L("Domicilio.Msg.DeleteConstrained"));
                    }

                    ex.ReThrow();
                }
            }
        }

        /// <summary>
        /// Restores a soft-deleted address by clearing its deletion markers, then stamps the
        /// person's customer and supplier as modified.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Domicilios.Edit", "People.Permissions.Suppliers.External")]
        public async Task RecoverDomicilio(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The filter is lifted so the deleted address can be found at all.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var domicilio = await _domicilioRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (domicilio == null || domicilio.TenantId != tenantId || !await CanEditDomiciliosOfAsync(domicilio.PersonId))
                {
                    throw new UserFriendlyException(L("Domicilio.Msg.NotFound"));
                }

                // All three deletion fields are cleared together, as in RecoverCustomerDocument.
                domicilio.IsDeleted = false;
                domicilio.DeletionTime = null;
                domicilio.DeleterUserId = null;

                await _domicilioRepository.UpdateAsync(domicilio);
                
                var customer = await _customerRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
                if (customer != null)
                {
                    customer.SystemLastModificationTime = Clock.Now.Truncate();
                    await _customerRepository.UpdateAsync(customer);
                }
                var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.PersonId == domicilio.PersonId);
                if (supplier != null)
                {
                    supplier.SystemLastModificationTime = Clock.Now.Truncate();
                    await _supplierRepository.UpdateAsync(supplier);
                }
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }
    }
}
