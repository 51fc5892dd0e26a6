/*
 * Manages host-level sources (rows with TenantId 0) and source kinds for the host side of a
 * multi-tenant application. Every create, update, toggle or delete follows the same order:
 * validate the input, check for duplicates or a missing row, save the unit of work, then call the
 * synchronization service so the change reaches the other databases. Delete operations turn
 * database constraint violations into localized user messages. The reserved source name
 * "CLIENT_OWN_SOURCE" and kind code "OWN" are refused on edit and left out of listings and edit
 * lookups.
 */
using Abp.Application.Services.Dto;
using Abp.AutoMapper;
using Abp.Authorization;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.EntityFrameworkCore;

namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// Marks the whole service as host-side in ABP multi-tenancy, so its endpoints operate on host
    /// data rather than tenant data.
    /// </summary>
    [MultiTenancySide(Abp.MultiTenancy.MultiTenancySides.Host)]
    public class LdiHostConfigurationApplicationService : LdiApplicationServiceBase, ILdiHostConfigurationApplicationService
    {
        /// <summary>
        /// Called after each successful save so that sources and kinds changed here are propagated,
        /// or removed, across databases.
        /// </summary>
        private readonly LdiSourcesSyncronizationService _sourcesSyncronizationService;

        public LdiHostConfigurationApplicationService(
            LdiSourcesSyncronizationService sourcesSyncronizationService)
        {
            _sourcesSyncronizationService = sourcesSyncronizationService;
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources", RequireAllPermissions = true)]
        public async Task<HostSourceDto> CreateOrUpdateHostSource(HostSourceEditInput input)
        {
            // Validation runs before any repository access, so a bad name, caption or kind fails
            // without touching the database.
            ValidateEditInput(input);

            HostSource hostSource;

            if (input.Id.HasValue)
            {
                // The row being edited is excluded, and another host source sharing either the
                // name or the caption counts as a duplicate; editing Id 5 to name "X" while Id 7
                // is named "X" fails.
                if ((await HostSourceRepository.FirstOrDefaultAsync(x => x.Id != input.Id.Value && x.TenantId == 0 &&
                    (x.Name == input.Name || x.Caption == input.Caption))) != null)
                {
                    throw new UserFriendlyException(L("Ldi.HostSource.Duplicated"));
                }

                // Scoped to TenantId 0, so an Id that belongs to a tenant-level row is reported as
                // not found.
                hostSource = HostSourceRepository.FirstOrDefault(x => x.Id == input.Id.Value && x.TenantId == 0);

                if (hostSource == null)
                {
                    throw new UserFriendlyException(L("Ldi.HostSource.NotFound"));
                }

                // Fields are copied onto the loaded entity one by one, so Id and TenantId keep
                // their stored values.
                hostSource.Name = input.Name;
                hostSource.KindId = input.KindId;
                hostSource.Caption = input.Caption;
                hostSource.IsEnabled = input.IsEnabled;
                hostSource.Description = input.Description;
                hostSource.RequiredFeature = input.RequiredFeature;
                hostSource.LogoUrl = input.LogoUrl;

                hostSource = await HostSourceRepository.UpdateAsync(hostSource);
            }
            else
            {
                if ((await HostSourceRepository.FirstOrDefaultAsync(x => x.TenantId == 0 &&
                    (x.Name == input.Name || x.Caption == input.Caption))) != null)
                {
                    throw new UserFriendlyException(L("Ldi.HostSource.Duplicated"));
                }

                hostSource = ObjectMapper.Map<HostSource>(input);
                // Forced after mapping so a newly created source is always host-level, whatever
                // the mapper produced.
                hostSource.TenantId = 0;

                hostSource = await HostSourceRepository.InsertAsync(hostSource);
            }

            // The save completes before synchronization starts; if the save throws, no
            // synchronization call is made.
            await CurrentUnitOfWork.SaveChangesAsync();

            await _sourcesSyncronizationService.SyncronizeHostSourcesAcrossDatabasesAsync();

            // Mapped after the save, so an Id generated on insert is present in the returned DTO.
            return ObjectMapper.Map<HostSourceDto>(hostSource);
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources", RequireAllPermissions = true)]
        public async Task<HostSourceKindDto> CreateOrUpdateHostSourceKind(HostSourceKindEditInput input)
        {
            ValidateEditInput(input);

            HostSourceKind hostSourceKind;

            if (input.Id.HasValue)
            {
                // Unlike sources, kind duplicates are checked across all rows with no tenant
                // filter, matching on code or legend.
                if ((await HostSourceKindRepository.FirstOrDefaultAsync(x => x.Id != input.Id.Value &&
                    (x.Code == input.Code || x.Legend == input.Legend))) != null)
                {
                    throw new UserFriendlyException(L("Ldi.HostSourceKind.Duplicated"));
                }

                // On update the entity is built straight from the input instead of being loaded,
                // so every mapped field overwrites the stored row and no existence check runs
                // first.
                hostSourceKind = ObjectMapper.Map<HostSourceKind>(input);

                hostSourceKind = await HostSourceKindRepository.UpdateAsync(hostSourceKind);
            }
            else
            {
                if ((await HostSourceKindRepository.FirstOrDefaultAsync(x =>
                    (x.Code == input.Code || x.Legend == input.Legend))) != null)
                {
                    throw new UserFriendlyException(L("Ldi.HostSourceKind.Duplicated"));
                }

                hostSourceKind = ObjectMapper.Map<HostSourceKind>(input);

                hostSourceKind = await HostSourceKindRepository.InsertAsync(hostSourceKind);
            }

            await CurrentUnitOfWork.SaveChangesAsync();

            await _sourcesSyncronizationService.SyncronizeHostSourceKindsAcrossDatabasesAsync();

            return ObjectMapper.Map<HostSourceKindDto>(hostSourceKind);
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources", RequireAllPermissions = true)]
        public async Task DeleteHostSource(EntityDto input)
        {
            // Only host-level sources can be deleted through this endpoint.
            var entity = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == 0);

            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.HostSource.NotFound"));
            }

            try
            {
                // Delete, save and cross-database removal share one try block, so a constraint
                // failure on save stops the removal call, and a DbUpdateException raised during
                // removal is handled the same way.
                await HostSourceRepository.DeleteAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();

                await _sourcesSyncronizationService.TryRemoveHostSourceAcrossDatabasesAsync(entity);
            }
            catch (DbUpdateException ex)
            {
                // A constraint violation, typically from rows still referencing the source,
                // becomes the DeleteConstrained message; any other DbUpdateException is passed on
                // through ReThrow.
                if (ex.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Ldi.HostSource.DeleteConstrained"));
                }
                else
                {
                    ex.ReThrow();
                }
            }
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources", RequireAllPermissions = true)]
        public async Task DeleteHostSourceKind(EntityDto input)
        {
            // Kinds are looked up by primary key alone, with no tenant condition.
            var entity = await HostSourceKindRepository.FirstOrDefaultAsync(input.Id);

            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.HostSourceKind.NotFound"));
            }

            try
            {
                await HostSourceKindRepository.DeleteAsync(entity);

                await CurrentUnitOfWork.SaveChangesAsync();

                await _sourcesSyncronizationService.TryRemoveHostSourceKindAcrossDatabasesAsync(entity);
            }
            catch (DbUpdateException ex)
            {
                if (ex.IsConstraintException())
                {
                    throw new UserFriendlyException(L("Ldi.HostSourceKind.DeleteConstrained"));
                }
                else
                {
                    ex.ReThrow();
                }
            }
        }

        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources")]
        public async Task<HostSourceEditInput> GetSourceForEdit(EntityDto input)
        {
            var entity = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == 0);

            // The reserved source is reported as not found, which keeps it out of the edit form.
            if (entity == null || entity.Name == "CLIENT_OWN_SOURCE")
            {
                throw new UserFriendlyException(L("Ldi.HostSource.NotFound"));
            }

            return ObjectMapper.Map<HostSourceEditInput>(entity);
        }

        public async Task<HostSourceKindDto[]> GetSourceKindsForSelect()
        {
            // Excludes the reserved "OWN" kind and orders by legend for display in a selector.
            var entities = await HostSourceKindRepository.GetAll()
                .Where(entity => entity.Code != "OWN")
                .OrderBy(entity => entity.Legend).ToArrayAsync();

            return ObjectMapper.Map<HostSourceKindDto[]>(entities);
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources")]
        public async Task<PagedResultDto<HostSourceListOutput>> GetSources(HostSourceListInput input)
        {
            // Kind is included for the list mapping; the filter is a substring match on name,
            // caption or description and is skipped when empty.
            var query = HostSourceRepository.GetAll().Include(x => x.Kind).Where(x => x.Name != "CLIENT_OWN_SOURCE" && x.TenantId == 0).WhereIf(!input.Filter.IsNullOrEmpty(),
                        x => x.Name.Contains(input.Filter) || x.Caption.Contains(input.Filter) || x.Description.Contains(input.Filter));

            // Counted before paging so the total reflects every match, not just the current page.
            var totalCount = await query.CountAsync();

            // Sorting is a dynamic string expression handled by System.Linq.Dynamic.Core; PageBy
            // then applies the skip and take from the input.
            var items = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();

            return new PagedResultDto<HostSourceListOutput>(
                totalCount,
                ObjectMapper.Map<System.Collections.Generic.List<HostSourceListOutput>>(items));
        }

        [HttpPost]
        [AbpAuthorize("Ldi.Host", "Ldi.Host.Sources", RequireAllPermissions = true)]
        public async Task<HostSourceDto> ToggleSourceEnabled(EntityDto input)
        {
            var entity = await HostSourceRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == 0);

            if (entity == null)
            {
                throw new UserFriendlyException(L("Ldi.HostSource.NotFound"));
            }

            // Like the other edits, toggling is pushed to tenant databases once saved.
            entity.IsEnabled = !entity.IsEnabled;

            // Save comes before synchronization, as in the other write operations.
            await HostSourceRepository.UpdateAsync(entity);
            await CurrentUnitOfWork.SaveChangesAsync();

            await _sourcesSyncronizationService.SyncronizeHostSourcesAcrossDatabasesAsync();

            return ObjectMapper.Map<HostSourceDto>(entity);
        }

        /// <summary>
        /// Throws on the first rule broken: a blank name, the reserved name compared
        /// case-insensitively (so "client_own_source" also fails), a blank caption, or a KindId of
        /// zero or less.
        /// </summary>
        private void ValidateEditInput(HostSourceEditInput input)
        {
            if (input.Name.IsNullOrWhiteSpace())
            {
                throw new UserFriendlyException(L("Ldi.HostSource.NameRequired"));
            }

            if ("CLIENT_OWN_SOURCE".Equals(input.Name, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new UserFriendlyException(L("Ldi.HostSource.NameReserved"));
            }

            if (input.Caption.IsNullOrWhiteSpace())
            {
                throw new UserFriendlyException(L("Ldi.HostSource.CaptionRequired"));
            }

            if (input.KindId <= default(int))
            {
                throw new UserFriendlyException(L("Ldi.HostSource.KindIdRequired"));
            }
        }

        /// <summary>
        /// Kind rules: the code is required and may not be "OWN" in any letter case, and the legend
        /// is required.
        /// </summary>
        private void ValidateEditInput(HostSourceKindEditInput input)
        {
            if (input.Code.IsNullOrWhiteSpace())
            {
                throw new UserFriendlyException(L("Ldi.HostSourceKind.CodeRequired"));
            }

            if ("OWN".Equals(input.Code, System.StringComparison.OrdinalIgnoreCase))
            {
                throw new UserFriendlyException(L("Ldi.HostSourceKind.CodeReserved"));
            }

            if (input.Legend.IsNullOrWhiteSpace())
            {
                throw new UserFriendlyException(L("Ldi.HostSourceKind.LegendRequired"));
            }
        }
    }
}
