/*
 * Provides host-side maintenance operations: starting a maintenance process against one tenant,
 * and listing tenants for selection in the UI. Starting a process first stores a Pending history
 * record and commits it. It then queues a background job that carries that record's id and the
 * target tenant. The tenant listing counts the matching rows before it sorts and pages them, so
 * the total covers every match and not just one page.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.BackgroundJobs;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Abp.Runtime.Session;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Agent;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.Maintenance
{
    [AbpAuthorize("Host.Maintenance")]
    [MultiTenancySide(MultiTenancySides.Host)]
    public class MaintenanceApplicationService : ComplianceAppServiceBase, IMaintenanceApplicationService
    {
        private readonly IRepository<Peltafen.Compliance.Maintenance.MaintenanceHistory, long> _maintenanceHistoryRepository;

        public MaintenanceApplicationService(IRepository<Peltafen.Compliance.Maintenance.MaintenanceHistory, long> maintenanceHistoryRepository)
        {
            LocalizationSourceName = "Maintenance";
            _maintenanceHistoryRepository = maintenanceHistoryRepository;
        }

        [HttpPost]
        [AbpAuthorize("Host.Maintenance.DangerZone")]
        public async Task ExecuteMaintenanceProcessForTenant(MaintenanceProcessExecutionRequest input)
        {
            // The session must carry a user id, because casting a null UserId to long throws
            // before any input is checked.
            long adminUserId = (long)this.AbpSession.UserId;

            // Null, zero and negative tenant ids are all rejected here, before any lookup.
            if(input.TenantId == null || input.TenantId <= 0)
            {
                throw new UserFriendlyException($"No se especificó el Id de suscriptor.");
            }

            var tenant = await TenantManager.FindByIdAsync((int)input.TenantId);

            if (tenant == null)
            {
                throw new UserFriendlyException($"Suscriptor: {input.TenantId} no encontrado.");
            }

            // For admin user 7 and tenant 12, ExecutionId becomes 32 hex digits followed by
            // ":U7:T12".
            var maintenanceHistory = new MaintenanceHistory
            {
                ProcessIdentifier = input.ProcessIdentifier,
                Reason = input.Reason,
                TenantId = tenant.Id,
                ProcessState = ProcessState.Pending,
                ExecutionId = $"{Guid.NewGuid():N}:U{adminUserId}:T{tenant.Id}"
            };

            // The generated key is needed later as the MaintenanceHistoryId job argument.
            long maintenanceHistoryId = await _maintenanceHistoryRepository.InsertAndGetIdAsync(maintenanceHistory);

            //this record must be visible for another connection
            await CurrentUnitOfWork.SaveChangesAsync();

            var args = new JobArgs()
            {
                ExecutionId = maintenanceHistory.ExecutionId,
                TenantId = tenant.Id,
                TenantName = tenant.TenancyName,
                User = AbpSession.ToUserIdentifier()
            };

            // Convert.ToString turns both ids into strings, because job arguments are name/value
            // text pairs.
            args.Args = new JobArgCollection
            {
                new JobArg() { Name = "MaintenanceHistoryId", Value = Convert.ToString(maintenanceHistoryId) },
                new JobArg() { Name = "TargetTenantId", Value = Convert.ToString(tenant.Id) },
            };

            Logger.Warn($"Enqueueing job: {"Compliance.Maintenance.Job"}( {args.SerializeToJson()} )");

            // The job runs at AboveNormal priority after at least a five-second delay, and by then
            // the committed history row already exists.
            await BackgroundJobManager.EnqueueAsync<MaintenanceAsyncBackgroundJob, JobArgs>(
                args,
                BackgroundJobPriority.AboveNormal,
                delay: TimeSpan.FromSeconds(5f)
            );
        }

        [HttpPost]
        public async Task<PagedResultDto<TenantListDto>> GetTenantsForUIList(PagedSortedAndFilteredInputDto input)
        {
            // With no sort given, results are ordered by TenancyName, so paging stays
            // deterministic.
            if (string.IsNullOrWhiteSpace(input.Sorting))
            {
                input.Sorting = nameof(Tenant.TenancyName);
            }

            // Disabling these filters keeps the tenant query from being narrowed by the current
            // tenant context; the Where below checks IsDeleted itself. Disposing restores the
            // filters.
            using (this.CurrentUnitOfWork.DisableFilter(
                AbpDataFilters.SoftDelete,
                AbpDataFilters.MayHaveTenant,
                AbpDataFilters.MustHaveTenant)
            )
            {
                var ctx = this.DbContextProvider.GetDbContext();

                // Only active, non-deleted tenants are kept, and the text filter applies only when
                // present, matching a substring of either Name or TenancyName.
                var query = ctx
                    .Tenants
                    .AsNoTracking()
                    .Where(x => !x.IsDeleted && x.IsActive)
                    .WhereIf(
                        input.Filter.IsPresent(),
                        x => x.Name.Contains(input.Filter) || x.TenancyName.Contains(input.Filter)
                    );

                var totalCount = await query.CountAsync();

                // The Sorting string is parsed by Dynamic LINQ, and PageBy takes the skip and page
                // size from the input.
                var items = await query
                    .OrderBy(input.Sorting)
                    .PageBy(input)
                    .ToListAsync();

                return new PagedResultDto<TenantListDto>(
                    totalCount,
                    ObjectMapper.Map<System.Collections.Generic.List<TenantListDto>>(items)
                );
            }
        }
    }
}
