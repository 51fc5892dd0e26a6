using System;
using System.Linq;
using Abp.Application.Features;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Services;
using Abp.Runtime.Session;
using Abp.Timing;
using Microsoft.AspNetCore.Http;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Counts the use of the Ldi API's Evaluate as service usage rows (what LdiServiceUsage reports).
    /// </summary>
    public class LdiApiStatsService : DomainService
    {
        private readonly IRepository<ServiceUsage, long> _serviceUsageRepo;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public LdiApiStatsService(IRepository<ServiceUsage, long> serviceUsageRepo, IHttpContextAccessor httpContextAccessor)
        {
            _serviceUsageRepo = serviceUsageRepo;
            _httpContextAccessor = httpContextAccessor;
        }

        public IAbpSession AbpSession { get; set; } = NullAbpSession.Instance;

        /// <summary>
        /// Adds <paramref name="entityCount"/> uses of the evaluation service for the session's
        /// tenant; when <paramref name="cap"/> (the tenant's monthly limit) is above zero and this
        /// month's uses reach it, a warning is logged.
        /// </summary>
        public void UpdateSubscriptionServiceCount(int cap, int entityCount, int potentialCount)
        {
            var tenantId = AbpSession.GetTenantId();
            var ctx = _httpContextAccessor.HttpContext;
            for (var i = 0; i < entityCount; i++)
            {
                _serviceUsageRepo.Insert(new ServiceUsage
                {
                    TenantId = tenantId,
                    UserId = AbpSession.UserId,
                    TimestampUtc = Clock.Now.Truncate(),
                    Kind = LdiServiceKind.EvaluationFromApi,
                    StatusCode = 200,
                    Caller = "LdiApiApplicationService.Evaluate",
                    TraceId = ctx?.TraceIdentifier,
                    RemoteIP = ctx?.Connection?.RemoteIpAddress?.ToString() ?? string.Empty,
                    UserAgent = ctx != null && ctx.Request.Headers.ContainsKey("User-Agent") ? ctx.Request.Headers["User-Agent"].ToString() : null
                });
            }

            Logger.Info($"Ldi API Evaluate: tenant {tenantId}, {entityCount} use(s), {potentialCount} potential match(es).");
            if (cap <= 0)
            {
                return;
            }

            var from = new DateTime(Clock.Now.Year, Clock.Now.Month, 1);
            var to = from.AddMonths(1).AddSeconds(-1);
            var used = _serviceUsageRepo.GetAll().Count(x => x.TenantId == tenantId &&
                                                             x.Kind == LdiServiceKind.EvaluationFromApi &&
                                                             x.TimestampUtc >= from && x.TimestampUtc <= to);
            if (used + entityCount >= cap)
            {
                Logger.Warn($"Ldi API Evaluate: tenant {tenantId} used the evaluation service {used + entityCount} times this month; its monthly limit is {cap}.");
            }
        }
    }

    /// <summary>
    /// The tenant's subscription cap for Ldi evaluations: its feature Ldi.Limits.MaxMonthlyEvaluationsLimit,
    /// null when that is not a number above zero (no limit).
    /// </summary>
    public static class TenantCapExtensions
    {
        extension(Tenant tenant)
        {
            public int? Cap => int.TryParse(IocManager.Instance.Resolve<IFeatureChecker>().GetValue(tenant.Id, "Ldi.Limits.MaxMonthlyEvaluationsLimit"), out var cap) && cap > 0 ? cap : null;
        }
    }
}
