/*
 * Serves a tenant's customer screens: paged KYC records, the filtered customer list view,
 * restoring a soft-deleted customer, reassigning the customer's OficialCuenta user, and creating,
 * deleting, downloading and listing customer documents. Each method first gets the current tenant
 * id from GetCurrentTenantIdOrCrash and scopes its main lookup to that tenant, either in the query
 * or by comparing TenantId after loading. Reads use no-tracking queries from DbContextProvider.
 * Writes go through the repositories and finish with one CurrentUnitOfWork.SaveChangesAsync.
 * Document changes also stamp the owning customer's SystemLastModificationTime.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Events.Bus;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Timing;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.People.Customers;
using Peltafen.Compliance.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;

namespace Peltafen.Compliance.People 
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        /// <summary>
        /// Either of the two KYC permissions is enough. Rows for the customer are counted before
        /// paging, so TotalCount is the full match count, not the page size. Rows are returned
        /// newest first by descending Id. A customer with no KYC rows yields a count of 0 and an
        /// empty list.
        /// </summary>
        [HttpPost]
        [AbpAuthorize(new string[] { "People.Permissions.Customers.Kyc", "People.Permissions.Customers.Kyc.Edit" }, RequireAllPermissions = false)]
        public async Task<PagedResultDto<CustomerKycDto>> GetCustomerKycForList(CustomerKycListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();

            var query =
                from cst in dbcntx.CustomerKyc.AsNoTracking()
                where cst.TenantId == tenantId && cst.CustomerId == input.CustomerId
                select cst
                ;

            int totalCount = await query.CountAsync();

            var elements = await query
                .OrderByDescending(x=>x.Id)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<CustomerKycDto>(
                totalCount,
                ObjectMapper.Map<List<CustomerKycDto>>(elements));
        }

        /// <summary>
        /// The soft-delete and both tenant filters are switched off so that deleted rows can be
        /// listed. Tenant and deletion state are therefore applied by hand in every query below.
        /// Because IsDeleted is compared for equality with ShowDeletedItems, the list shows either
        /// deleted or live customers, never both.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions")]
        public async Task<FullPagedResultDto<CustomerListViewDto>> GetCustomersForUIList(CustomerListInput input) 
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var dbcntx = DbContextProvider.GetDbContext();

                // The tenant's row count in the chosen deletion state, ignoring name,
                // identification and risk. It is returned as the second count so the UI can show
                // filtered against overall totals.
                var totalUnfilteredCount = await dbcntx.Set<CustomerListView>()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .CountAsync();

                int totalCount = totalUnfilteredCount;

                // The seven flags cover every non-empty mix of the three criteria, and at most one
                // of them is true, so at most one WhereIf below adds a condition. For example,
                // Name "ana" with RiskLevel 2 and no Identification sets only filterByNameAndRisk.
                // With no criteria, all seven flags are false.
                bool filterByName = input.Name.IsPresent() && !input.Identification.IsPresent() && !input.RiskLevel.HasValue;
                bool filterById = !input.Name.IsPresent() && input.Identification.IsPresent() && !input.RiskLevel.HasValue;
                bool filterByRisk = !input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel.HasValue;
                
                bool filterByNameAndId = input.Name.IsPresent() && input.Identification.IsPresent() && !input.RiskLevel.HasValue;
                bool filterByNameAndRisk = input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel.HasValue;
                bool filterByIdAndRisk = !input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel.HasValue;
                
                bool filterByAll = input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel.HasValue;

                // A RiskLevel of 0 still sets a risk flag above, because HasValue is true. The
                // comparison is then made against null instead of 0.
                int? riskLevel = (input.RiskLevel.HasValue && input.RiskLevel != 0 ? input.RiskLevel : null);

                var query = dbcntx.Set<CustomerListView>()
                    .AsNoTracking()
                    .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(filterByName, x => x.Name.Contains(input.Name))
                    .WhereIf(filterById, x => x.Identification.Contains(input.Identification))
                    .WhereIf(filterByRisk, x => x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterByNameAndId, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification))
                    .WhereIf(filterByNameAndRisk, x => x.Name.Contains(input.Name) && x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterByIdAndRisk, x => x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterByAll, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel);

                // The filtered count is only queried when some filter applied. Otherwise the
                // unfiltered count is already the right total, and one query is saved.
                if (filterByName || filterById || filterByRisk || filterByNameAndId || filterByNameAndRisk || filterByIdAndRisk || filterByAll)
                {
                    totalCount = await query.CountAsync();
                }

                var elements = new List<CustomerListView>();
                // With a zero total, the page query is skipped and an empty list is mapped.
                if (totalCount > 0)
                {
                    // TagWith puts this text into the generated SQL as a comment. Sorting is a
                    // string expression that System.Linq.Dynamic.Core parses, so it must name real
                    // CustomerListView members.
                    elements = await query.TagWith("Hint: OPTION (RECOMPILE)")
                        .OrderBy(input.Sorting)
                        .PageBy(input)
                        .ToListAsync();
                }

                return new FullPagedResultDto<CustomerListViewDto>(
                    totalCount,
                    totalUnfilteredCount,
                    ObjectMapper.Map<List<CustomerListViewDto>>(elements));
            }
        }

        /// <summary>
        /// The soft-delete filter is off for this block so that the deleted customer, and its
        /// person, can be found at all. If no customer has this id in the tenant, NotFound is
        /// raised and nothing changes.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Edit")]
        public async Task RecoverDeletedCustomer(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            using(CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (customer == null)
                {
                    throw new UserFriendlyException(L("Customer.Msg.NotFound"));
                }

                // The person is looked up only by the customer's PersonId. Both records have their
                // deletion flag, time and deleter cleared, and the single SaveChangesAsync commits
                // them together.
                var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == customer.PersonId);

                person.IsDeleted = false;
                person.DeletionTime = null;
                person.DeleterUserId = null;

                customer.IsDeleted = false;
                customer.DeletionTime = null;
                customer.DeleterUserId = null;

                await _personRepository.UpdateAsync(person);
                await _customerRepository.UpdateAsync(customer);

                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Nothing happens when the requested user id equals the current one, so no event fires for
        /// a repeat request.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Edit")]
        public async Task UpdateCustomerOficialCuenta(OficialCuentaChangeEditInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var item = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
            if (item == null)
            {
                throw new UserFriendlyException(L("Customer.Msg.NotFound"));
            }

            if (item.OficialCuentaUserId != input.OficialCuentaUserId)
            {
                // The event data is built before the customer is changed, so OldOficialCuentaId
                // holds the previous value.
                var evtd = new CustomerOficialCuentaChangedEventData()
                {
                    TenantId = item.TenantId,
                    CustomerId = item.Id,
                    PersonId = item.PersonId,
                    OldOficialCuentaId = item.OficialCuentaUserId,
                    NewOficialCuentaId = input.OficialCuentaUserId,
                };
                
                // Ids of 0 or less are stored as null, which clears the assignment. The event
                // still carries the raw input value, for example 0.
                item.OficialCuentaUserId = (input.OficialCuentaUserId > 0 ? input.OficialCuentaUserId : null); 
                await _customerRepository.UpdateAsync(item);
                await CurrentUnitOfWork.SaveChangesAsync();

                // The event is raised only after SaveChangesAsync, so handlers run once the new
                // assignment has been saved.
                await EventBus.TriggerAsync(evtd);
            }
        }

        /// <summary>
        /// The customer is loaded by id alone, then its tenant is compared. A missing customer and
        /// another tenant's customer give the same NotFound. A present Id means an update of an
        /// existing document, which must be in this tenant. An absent Id inserts a new document
        /// stamped with the current tenant.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Documents.Edit")]
        public async Task CreateOrUpdateCustomerDocument(CustomerDocumentEditInput input) 
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == input.CustomerId);
            if (customer == null || customer.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("Customer.Msg.NotFound"));
            }

            if (input.Id.HasValue)
            {
                var document = await _customerDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (document == null || document.TenantId != tenantId)
                {
                    throw new UserFriendlyException(L("CustomerDocument.Msg.NotFound"));
                }

                document.DocumentTypeId = input.DocumentTypeId;
                document.Estado = input.Estado;
                document.Description = input.Description;
                document.FechaPrometida = input.FechaPrometida;
                document.VigenciaDesde = input.VigenciaDesde;
                document.VigenciaHasta = input.VigenciaHasta;
                document.Almacenamiento = input.Almacenamiento;

                await _customerDocumentRepository.UpdateAsync(document);
            }
            else
            {
                await _customerDocumentRepository.InsertAsync(new CustomerDocument() { 
                    TenantId = tenantId,
                    CustomerId = input.CustomerId,
                    DocumentTypeId = input.DocumentTypeId,
                    Estado = input.Estado,
                    Description = input.Description,
                    FechaPrometida = input.FechaPrometida,
                    VigenciaDesde = input.VigenciaDesde,
                    VigenciaHasta = input.VigenciaHasta,
                    Almacenamiento = input.Almacenamiento
                });
            }

            // Either path marks the customer as changed with the truncated value of Clock.Now. The
            // document write and the customer stamp are committed by the same SaveChangesAsync.
            customer.SystemLastModificationTime = Clock.Now.Truncate();
            await _customerRepository.UpdateAsync(customer);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// Tenant ownership is checked on the document itself before it is deleted. Afterwards its
        /// customer is reloaded by CustomerId so that its modification time can be stamped in the
        /// same save.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Customers.Documents.Edit")]
        public async Task DeleteCustomerDocument(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var document = await _customerDocumentRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            if (document == null || document.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("CustomerDocument.Msg.NotFound"));
            }

            await _customerDocumentRepository.DeleteAsync(document);

            var customer = await _customerRepository.FirstOrDefaultAsync(x => x.Id == document.CustomerId);
            customer.SystemLastModificationTime = Clock.Now.Truncate();
            await _customerRepository.UpdateAsync(customer);
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// A document with no attached binary object gives the same NotFound as a missing document.
        /// The bytes are not returned here. They are put into the temp file cache under the new
        /// FileDto's FileToken, and the caller downloads them with that token. The file name comes
        /// from the binary object's Description, with a generic octet-stream content type.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<FileDto> GetCustomerDocumentFileDto(EntityDto<long> input) 
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            var query = from cd in dbcntx.CustomerDocuments.AsNoTracking().Include(p=>p.BinaryObject) 
                where cd.Id == input.Id && cd.TenantId == tenantId
                select cd
                ;

            var customerDocument = await query.FirstOrDefaultAsync();            
            if (customerDocument == null || customerDocument.BinaryObject == null)
            {
                throw new UserFriendlyException(L("CustomerDocument.Msg.NotFound"));
            }

            var result = new FileDto(customerDocument.BinaryObject.Description, "application/octet-stream");
            _tempFileCacheManager.SetFile(result.FileToken, customerDocument.BinaryObject.Bytes);

            return result;
        }

        /// <summary>
        /// An Id of 0 or less means a new document, so Item stays null. The list of document types
        /// is still returned for the form.
        /// </summary>
        [HttpGet]
        [AbpAuthorize("People.Permissions")]
        public async Task<CustomerDocumentEditDto> GetCustomerDocumentForEdit(EntityDto<long> input)
        {
            CustomerDocumentEditInput dto = null;
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            if (input.Id > 0)
            {
                var query =
                    from cst in dbcntx.CustomerDocuments.AsNoTracking()
                    where cst.Id == input.Id && cst.TenantId == tenantId
                    select cst
                    ;

                var element = await query.FirstOrDefaultAsync();
                if (element == null)
                {
                    throw new UserFriendlyException(L("CustomerDocument.Msg.NotFound"));
                }

                // The entity is mapped to the edit input type, which is what the form posts back
                // to CreateOrUpdateCustomerDocument.
                dto = ObjectMapper.Map<CustomerDocumentEditInput>(element);
            }

            // The document types are this tenant's non-deleted descriptives in the
            // People.DocumentType partition, sorted by description.
            var docTypes = await dbcntx.Descriptives
                .AsNoTracking()
                .Where(x => x.PartitionKey == "People.DocumentType" && x.TenantId == tenantId && !x.IsDeleted)
                .OrderBy(x => x.Description)
                .ToListAsync();

            return new CustomerDocumentEditDto() { 
                Item = dto,
                DocumentTypes = ObjectMapper.Map<DescriptiveDto[]>(docTypes)
            };
        }

        /// <summary>
        /// The soft-delete filter is off so that documents of a deleted customer, and deleted
        /// documents, can be listed. The customer must still exist in this tenant.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions")]
        public async Task<PagedResultDto<CustomerDocumentDto>> GetCustomerDocumentsForList(CustomerDocumentListInput input) 
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            var dbcntx = await DbContextProvider.GetDbContextAsync();
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {                
                var customer = await dbcntx.Customers.AsNoTracking().FirstOrDefaultAsync(x => x.Id == input.CustomerId && x.TenantId == tenantId);
                if (customer == null)
                {
                    throw new UserFriendlyException(L("Customer.Msg.NotFound"));
                }

                // The documents are filtered by deletion state, like the customer list, so
                // ShowDeletedItems shows only deleted documents or only live ones.
                var query =
                    from mvt in dbcntx.CustomerDocuments
                                .AsNoTracking()
                                .Include(x => x.Customer)
                                .Include(x => x.DocumentType)
                    where mvt.CustomerId == customer.Id && mvt.IsDeleted == input.ShowDeletedItems
                    select mvt
                    ;

                // The optional text filter matches inside Description. The total is counted after
                // filtering and before paging, and Sorting is parsed as a dynamic LINQ expression.
                query = query.WhereIf(input.Filter.IsPresent(), x => x.Description.Contains(input.Filter));                    

                int totalCount = await query.CountAsync();
                var cds = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

                return new PagedResultDto<CustomerDocumentDto>(
                    totalCount,
                   ObjectMapper.Map<List<CustomerDocumentDto>>(cds));
            }
        }
    }
}
