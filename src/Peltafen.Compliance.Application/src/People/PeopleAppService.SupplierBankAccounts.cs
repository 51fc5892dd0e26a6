/*
 * Lists suppliers with filters and paging, restores a soft-deleted supplier together with its
 * person, and creates, edits, deletes and reads supplier bank accounts. Every method first calls
 * GetCurrentTenantIdOrCrash and checks the tenant on the record it loads. When a record is
 * missing, belongs to another tenant or the caller lacks rights, the method throws a
 * UserFriendlyException with a not-found message. The bank-account writes also set the supplier's
 * SystemLastModificationTime, then save the account and supplier changes together through the
 * current unit of work.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Entities.Auditing;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Linq.Extensions;
using Abp.Timing;
using Abp.UI;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Dto;

using NPOI.HSSF.UserModel;
using NPOI.XSSF.UserModel;
using NPOI.SS.UserModel;

using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.People.Suppliers;
using Peltafen.Compliance.People.DueDilligence;

namespace Peltafen.Compliance.People
{
    public partial class PeopleAppService : ComplianceAppServiceBase, IPeopleAppService
    {
        /// <summary>
        /// Returns one page of supplier list rows. The result carries two counts: how many rows
        /// match the criteria, and how many rows the tenant has in the chosen deletion state.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.Edit")]
        public async Task<FullPagedResultDto<SupplierListViewDto>> GetSuppliersForUIList(SupplierListInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Soft-delete and tenant filters are off here because the queries below test TenantId
            // and IsDeleted themselves. IsDeleted == ShowDeletedItems means true lists only
            // deleted suppliers and false only live ones, never both.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete, AbpDataFilters.MayHaveTenant, AbpDataFilters.MustHaveTenant))
            {
                var dbcntx = DbContextProvider.GetDbContext();
                // The unfiltered total ignores the search criteria but keeps the tenant and
                // deletion-state conditions.
                var totalUnfilteredCount = await dbcntx.Set<SupplierListView>().AsNoTracking().Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems).CountAsync();
                var totalCount = totalUnfilteredCount;
                // These fifteen flags cover every non-empty mix of the four criteria, and at most
                // one is true for any input. Only one WhereIf below then applies. Example: Name
                // "acme" plus RiskLevel 2 makes only filterNameLevel true. With no criteria, no
                // flag is true and only the base Where filters.
                var filterName = input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult == null;
                var filterIdent = !input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult == null;
                var filterLevel = !input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult == null;
                var filterProcess = !input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult != null;

                var filterNameIdent = input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult == null;
                var filterNameLevel = input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult == null;
                var filterNameProcess = input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult != null;

                var filterNameIdentLevel = input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult == null;
                var filterNameIdentProcess = input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult != null;
                var filterNameLevelProcess = input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult != null;

                var filterIdentLevel = !input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult == null;
                var filterIdentProcess = !input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel == null && input.DueDilligenceProcessResult != null;

                var filterIdentLevelProcess = !input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult != null;
                var filterLevelProcess = !input.Name.IsPresent() && !input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult != null;

                var filterAll = input.Name.IsPresent() && input.Identification.IsPresent() && input.RiskLevel != null && input.DueDilligenceProcessResult != null;

                // A zero risk level or due-diligence value becomes null. The filter chosen above
                // still runs, and it then compares the column with null instead of 0.
                int? riskLevel = input.RiskLevel != null && (int)input.RiskLevel != 0 ? (int)input.RiskLevel : null;
                DueDilligenceProcessResult? dueDilligence = input.DueDilligenceProcessResult != null && (int)input.DueDilligenceProcessResult != 0 ? (DueDilligenceProcessResult)input.DueDilligenceProcessResult : null;
                // Name and Identification use Contains, which is substring matching. Risk level
                // and due-diligence result use exact equality.
                var query = dbcntx.Set<SupplierListView>().AsNoTracking()
                .Where(x => x.TenantId == tenantId && x.IsDeleted == input.ShowDeletedItems)
                    .WhereIf(filterName, x => x.Name.Contains(input.Name))
                    .WhereIf(filterIdent, x => x.Identification.Contains(input.Identification))
                    .WhereIf(filterLevel, x => x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterProcess, x => x.DueDilligenceProcessResult == dueDilligence)

                    .WhereIf(filterNameIdent, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification))
                    .WhereIf(filterNameLevel, x => x.Name.Contains(input.Name) && x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterNameProcess, x => x.Name.Contains(input.Name) && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterNameIdentLevel, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterNameIdentProcess, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification) && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterNameLevelProcess, x => x.Name.Contains(input.Name) && x.RiskAssessmentIgr == riskLevel && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterIdentLevel, x => x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel)
                    .WhereIf(filterIdentProcess, x => x.Identification.Contains(input.Identification) && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterIdentLevelProcess, x => x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterLevelProcess, x => x.RiskAssessmentIgr == riskLevel && x.DueDilligenceProcessResult == dueDilligence)
                    .WhereIf(filterAll, x => x.Name.Contains(input.Name) && x.Identification.Contains(input.Identification) && x.RiskAssessmentIgr == riskLevel && x.DueDilligenceProcessResult == dueDilligence)
                ;
                // The filtered count is recomputed only when some criterion was given. Otherwise
                // it stays equal to the unfiltered total. A RiskLevel of 0 still counts as given
                // here.
                if (input.Name.IsPresent() || input.Identification.IsPresent() || input.RiskLevel != null || input.DueDilligenceProcessResult != null)
                    totalCount = await query.CountAsync();

                var queryResult = new List<SupplierListView>();
                // When nothing matches, the page query is skipped and an empty list is mapped.
                if (totalCount > 0)
                {
                    // TagWith attaches the text as a comment to the generated SQL. OrderBy takes
                    // input.Sorting as a dynamic LINQ string, and PageBy applies the skip and take
                    // from input.
                    queryResult =
                        await query
                        .TagWith("Hint: OPTION (RECOMPILE)")
                        .OrderBy(input.Sorting)
                        .PageBy(input)
                        .ToListAsync();
                }

                // Counts and mapped rows are built from the same tenant and deletion conditions,
                // so the filtered count never exceeds the unfiltered one.
                var result = new FullPagedResultDto<SupplierListViewDto>(totalCount, totalUnfilteredCount, ObjectMapper.Map<List<SupplierListViewDto>>(queryResult));

                return result;
            }
        }

        /// <summary>
        /// Clears the soft-delete state on a supplier and on the person it points to, and saves
        /// both.
        /// </summary>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.Edit")]
        public async Task RecoverDeletedSupplier(EntityDto<long> input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // Only the soft-delete filter is off, so deleted rows can be found. The tenant filter
            // stays on, and TenantId is also compared explicitly.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.SoftDelete))
            {
                var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);
                if (supplier == null)
                {
                    throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
                }

                // The person is looked up by the supplier's PersonId while soft-delete is still
                // off, so a deleted person is found too.
                var person = await _personRepository.FirstOrDefaultAsync(x => x.Id == supplier.PersonId);

                // All three deletion fields are reset on the person and the supplier, leaving no
                // deleter or time behind.
                person.IsDeleted = false;
                person.DeletionTime = null;
                person.DeleterUserId = null;

                supplier.IsDeleted = false;
                supplier.DeletionTime = null;
                supplier.DeleterUserId = null;

                await _personRepository.UpdateAsync(person);
                await _supplierRepository.UpdateAsync(supplier);

                // Person and supplier are saved in one call.
                await CurrentUnitOfWork.SaveChangesAsync();
            }
        }

        #region SupplierBankAccounts

        /// <summary>
        /// method called to create or update supplier bank accounts
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.BankAccounts.Edit", "People.Permissions.Suppliers.External")]
        public async Task CreateOrUpdateSupplierBankAccount(SupplierBankAccountEditInput input)
        {
            // Either of the two permissions on the attribute lets the call in. The check below
            // narrows it further.
            var tenantId = GetCurrentTenantIdOrCrash();

            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == input.SupplierId);
            // The supplier must exist in this tenant. The caller must also be the supplier's
            // external user or hold the BankAccounts.Edit permission. All failures give the same
            // not-found message.
            if (supplier == null || supplier.TenantId != tenantId || (supplier.ExternalUserId != AbpSession.UserId
                && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.BankAccounts.Edit")))
            {
                throw new UserFriendlyException(L("Supplier.Msg.NotFound"));
            }

            // Marking an account preferred clears the flag on another preferred account of the
            // same supplier. Only the first such account found is cleared.
            if (input.IsPrefered)
            {
                var prefered = await _supplierBankAccountRepository.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IsPrefered && x.SupplierId == input.SupplierId);
                // The comparison leaves the account being edited alone when it is already the
                // preferred one. On create, input.Id is null, so any existing preferred account is
                // cleared.
                if (prefered != null && prefered.Id != input.Id)
                {
                    prefered.IsPrefered = false;
                    await _supplierBankAccountRepository.UpdateAsync(prefered);
                }
            }

            // A null Id means a new account, and any other Id edits an existing one. The account's
            // tenant is checked, and its SupplierId must match input.SupplierId.
            if (input.Id != null)
            {
                var account = await _supplierBankAccountRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
                if (account == null || account.TenantId != tenantId || account.SupplierId != input.SupplierId)
                {
                    throw new UserFriendlyException(L("SupplierBankAccount.Msg.NotFound"));
                }
                // Only these five fields change. TenantId and SupplierId on an existing account
                // are never rewritten.
                account.Name = input.Name;
                account.Cbu = input.Cbu;
                account.Alias = input.Alias;
                account.Moneda = input.Moneda;
                account.IsPrefered = input.IsPrefered;

                await _supplierBankAccountRepository.UpdateAsync(account);
            }
            else
            {
                // The new account takes TenantId from the session, not from input, and SupplierId
                // from the already checked supplier.
                await _supplierBankAccountRepository.InsertAsync(new SupplierBankAccount()
                {
                    TenantId = tenantId,
                    SupplierId = input.SupplierId,
                    Name = input.Name,
                    Cbu = input.Cbu,
                    Alias = input.Alias,
                    Moneda = input.Moneda,
                    IsPrefered = input.IsPrefered
                });
            }

            // Any bank-account change also sets the supplier's SystemLastModificationTime to
            // Clock.Now passed through Truncate.
            supplier.SystemLastModificationTime = Clock.Now.Truncate();
            await _supplierRepository.UpdateAsync(supplier);

            // The preferred-flag change, the account write and the supplier timestamp are saved
            // together.
            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// method called to delete supplier bank account
        /// </summary>
        /// <param name="input">EntityDto<long> -> Bank Account Id</param>
        /// <returns></returns>
        [HttpPost]
        [AbpAuthorize("People.Permissions.Suppliers.BankAccounts.Edit", "People.Permissions.Suppliers.External")]
        public async Task DeleteSupplierBankAccount(EntityDto<long> input)
        {
            // Either of the two permissions lets the call in. Ownership of the supplier is checked
            // after the account is found.
            var tenantId = GetCurrentTenantIdOrCrash();

            var account = await _supplierBankAccountRepository.FirstOrDefaultAsync(x => x.Id == input.Id);
            // The account must exist and belong to the current tenant.
            if (account == null || account.TenantId != tenantId)
            {
                throw new UserFriendlyException(L("SupplierBankAccount.Msg.NotFound"));
            }
            // The delete is only queued here. Nothing is saved until SaveChangesAsync at the end.
            await _supplierBankAccountRepository.DeleteAsync(account);

            var supplier = await _supplierRepository.FirstOrDefaultAsync(x => x.Id == account.SupplierId);
            // The caller must be the supplier's external user or hold BankAccounts.Edit. A failure
            // throws before SaveChangesAsync in this method runs.
            if (supplier.ExternalUserId != AbpSession.UserId && !await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.BankAccounts.Edit"))
            {
                throw new UserFriendlyException(L("SupplierBankAccount.Msg.NotFound"));
            }
            // Deleting an account sets the owning supplier's modification time, as create and
            // update do.
            supplier.SystemLastModificationTime = Clock.Now.Truncate();
            await _supplierRepository.UpdateAsync(supplier);

            await CurrentUnitOfWork.SaveChangesAsync();
        }

        /// <summary>
        /// method called to get the supplier bank account for edit
        /// </summary>
        /// <param name="input">EntityDto<long> -> Supplier Bank Account Id</param>
        /// <returns>SupplierBankAccountEditInput</returns>
        [HttpGet]
        [AbpAuthorize("People.Permissions.Suppliers.BankAccounts.Edit", "People.Permissions.Suppliers.External")]
        public async Task<SupplierBankAccountEditInput> GetSupplierBankAccountForEdit(EntityDto<long> input)
        {
            // dto stays null when input.Id is zero or negative, so no lookup is made and null is
            // returned.
            SupplierBankAccountEditInput dto = null;

            var tenantId = GetCurrentTenantIdOrCrash();

            var dbcntx = await DbContextProvider.GetDbContextAsync();

            if (input.Id > 0)
            {
                // The account is read without tracking, with the tenant in the query itself,
                // because it is only mapped and returned.
                SupplierBankAccount account = await dbcntx.SupplerBankAccounts
                    .AsNoTracking()
                    .FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == tenantId);

                // Access needs BankAccounts.Edit, or else a supplier with this account's
                // SupplierId whose ExternalUserId is the caller. A missing account and a refused
                // one give the same message.
                if (account == null || (!await PermissionChecker.IsGrantedAsync("People.Permissions.Suppliers.BankAccounts.Edit")
                    && !await dbcntx.Suppliers.AnyAsync(x => x.Id == account.SupplierId && x.ExternalUserId == AbpSession.UserId)))
                {
                    throw new UserFriendlyException(L("SupplierBankAccount.Msg.NotFound"));
                }

                // The entity is mapped to the same DTO type that CreateOrUpdateSupplierBankAccount
                // accepts.
                dto = ObjectMapper.Map<SupplierBankAccountEditInput>(account);
            }

            return dto;
        }
        #endregion
    }
}
