/*
 * Host-side service, gated by the "Ldi.Host" permission, that reports usage for tenants.
 * GetServiceUsageByTenant turns a day range into UTC bounds and gathers batch-control and service
 * usage counts for one tenant. GetTenantsWithLastUsage pages through non-template tenants and adds
 * to each one the most recent successful login found for it.
 */
using System;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Batch;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.LdiModule.Usage
{
    [MultiTenancySide(MultiTenancySides.Host)]
    [AbpAuthorize("Ldi.Host")]
    public class LdiServiceUsageApplicationService : LdiApplicationServiceBase, ILdiServiceUsageApplicationService
    {
        private readonly IRepository<Tenant> _tenantRepository;
        private readonly IRepository<UserLoginAttempt, long> _userLoginAttemptRepository;
        private readonly BatchControlRecordRepository _batchControlRecordRepository;

        public LdiServiceUsageApplicationService(
              IRepository<Tenant> tenantRepository
            , IRepository<UserLoginAttempt, long> userLoginAttemptRepository
            , BatchControlRecordRepository batchControlRecordRepository)
        {
            _tenantRepository = tenantRepository;
            _userLoginAttemptRepository = userLoginAttemptRepository;
            _batchControlRecordRepository = batchControlRecordRepository;
        }

        [HttpPost]
        public async Task<LdiServiceUsageByTenantOutput> GetServiceUsageByTenant(LdiServiceUsageByTenantInput input)
        {
            // Only the date parts of From and To are kept, and both are marked as UTC. The end is
            // then pushed to the last second of its day, so a To of day D becomes D at 23:59:59
            // and the range covers the whole To day.
            var from = DateTime.SpecifyKind(new DateTime(input.From.Year, input.From.Month, input.From.Day), DateTimeKind.Utc);

            var by = DateTime.SpecifyKind(new DateTime(input.To.Year, input.To.Month, input.To.Day), DateTimeKind.Utc);
            by = by.AddDays(1).AddSeconds(-1);

            // Sets the tenant on the current unit of work for the rest of the method, so both
            // repository calls below run with it.
            using var _ = CurrentUnitOfWork.SetTenantId(input.TenantId);

            return new LdiServiceUsageByTenantOutput
            {
                BatchControlUsage = await _batchControlRecordRepository.GetServiceUsageAsync(input.TenantId, from, by),
                ServiceUsage = await ServiceUsageRepository.GetServicesUsageAsync(input.TenantId, from, by),
            };
        }

        [HttpPost]
        public async Task<PagedResultDto<TenantWithLastUsageDto>> GetTenantsWithLastUsage(TenantWithLastUsageListInput input)
        {
            // With the MayHaveTenant filter off, the tenant query is not limited by the current
            // tenant context. Template tenants are excluded, and a non-blank Filter matches either
            // Name or TenancyName.
            using var __ = CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant);
            var query = _tenantRepository.GetAll().Where(x => !x.IsTemplate)
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), x => x.Name.Contains(input.Filter) || x.TenancyName.Contains(input.Filter));

            // The total is counted before OrderBy and PageBy, so it reflects every match and not
            // just the page. Sorting is a dynamic LINQ ordering string.
            var count = await query.CountAsync();
            var result = await query.OrderBy(input.Sorting).PageBy(input).ToListAsync();
            var items = ObjectMapper.Map<System.Collections.Generic.List<TenantWithLastUsageDto>>(result);

            foreach (var item in items)
            {
                // One query runs for each tenant on the page, each with the unit of work's tenant
                // switched to that tenant.
                using var ___ = CurrentUnitOfWork.SetTenantId(item.Id);

                var lastLogin = await _userLoginAttemptRepository
                    .GetAll()
                    .Where(x => x.TenantId == item.Id && x.Result == AbpLoginResultType.Success)
                    .OrderByDescending(x => x.CreationTime)
                    .FirstOrDefaultAsync();
                // When there is no successful attempt, HasLastSuccessfulLogin is false and both
                // the time and the user name are null.
                item.HasLastSuccessfulLogin = lastLogin != null;
                item.LastSuccessfulLoginAttemptTime = lastLogin?.CreationTime;
                item.LastSuccessfulLoginAttemptUserName = lastLogin?.UserNameOrEmailAddress;
            }

            return new PagedResultDto<TenantWithLastUsageDto>(
                count,
                items
            );
        }
    }
}
