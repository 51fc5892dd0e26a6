using System;
using System.Linq;
using System.Threading.Tasks;
using Abp.Runtime.Session;
using Abp.Threading;
using Abp.Timing;
using Microsoft.AspNetCore.Mvc;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.LdiModule.Configuration;
using Peltafen.Compliance.LdiModule.Settings;
using Abp.EntityFrameworkCore.Uow;

namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// What Evaluate (LdiApiApplicationService.EvaluateEndpoint.cs) works with: the services it calls, the session's wishes, the
    /// unit of work's database context and its answer.
    /// </summary>
    public partial class LdiApiApplicationService
    {
        public LdiSearchConfigurationService SearchConfigurationService { get; set; }

        public LdiApiEvaluationService EvaluationService { get; set; }

        private LdiApiApplicationService _elasticSeachSettings => this;

        private LdiSearchConfigurationService _searchConfigurationService => SearchConfigurationService;

        private LdiApiEvaluationService _service => EvaluationService;

        private LdiApiApplicationService _statsService => this;

        private LdiApiSession CurrentSession => new LdiApiSession(HttpContextAccessor?.HttpContext);

        /// <summary>
        /// The database context of the current unit of work (the host's database, which holds every
        /// tenant's Ldi rows).
        /// </summary>
        private ComplianceDbContext HostDatabaseContext => UnitOfWorkManager.Current.GetDbContext<ComplianceDbContext>();

        private ObjectResult Ok(object value) => new OkObjectResult(value);

        /// <summary>
        /// The sources search settings (application settings Ldi.ES.*) as Evaluate sees them for
        /// one tenant: enabled when the tenant has the features Ldi.SaaSApi and
        /// Ldi.SaaSApi.Compliance and the search endpoint and index are set.
        /// </summary>
        private async Task<LdiApiSearchSettings> CachedSettingsAsync(int tenantId)
        {
            var es = await GetElasticSearchSettingsAsync();
            var settings = new LdiApiSearchSettings
            {
                BaseUri = es.BaseUri,
                UserName = es.UserName,
                Password = es.Password,
                IndexName = es.IndexName
            };

            settings.Enabled = await _featureChecker.IsEnabledAsync(tenantId, Consts.Features.SaaSApi)
                               && await _featureChecker.IsEnabledAsync(tenantId, Consts.Features.SaaSApiCompliance)
                               && settings.BaseUri.IsPresent()
                               && settings.IndexName.IsPresent();

            return settings;
        }

        /// <summary>
        /// Registers the use of the evaluation service (one row per request; the caller passes an
        /// entity count of one) for the session's tenant; when <paramref name="cap"/> (the tenant's
        /// monthly limit) is above zero and this month's evaluations from the API reach it, a
        /// warning is logged.
        /// </summary>
        private void UpdateSubscriptionServiceCount(int cap, int entityCount, int potentialCount)
        {
            var tenantId = AbpSession.GetTenantId();
            AsyncHelper.RunSync(() => RegisterServiceUsageAsync(new ServiceUsage
            {
                TenantId = tenantId,
                UserId = AbpSession.UserId,
                Kind = LdiServiceKind.EvaluationFromApi,
                StatusCode = 200,
                Caller = "LdiApiApplicationService.Evaluate"
            }));

            Logger.Info($"Ldi API Evaluate: tenant {tenantId}, {entityCount} use(s), {potentialCount} potential match(es).");
            if (cap <= 0)
            {
                return;
            }

            var from = new DateTime(Clock.Now.Year, Clock.Now.Month, 1);
            var to = from.AddMonths(1).AddSeconds(-1);
            var evaluationsCount = _evaluationRepo.GetAll().Count(x => x.CreatedOnUtc >= from &&
                                                                       x.CreatedOnUtc <= to &&
                                                                       x.ServiceKind == LdiServiceKind.EvaluationFromApi &&
                                                                       x.TenantId == tenantId);
            if (evaluationsCount >= cap)
            {
                Logger.Warn($"Ldi API Evaluate: tenant {tenantId} has {evaluationsCount} evaluations from the API this month; its monthly limit is {cap}.");
            }
        }
    }

    /// <summary>
    /// What the caller of the public API asks of the current request besides its body.
    /// </summary>
    public class LdiApiSession
    {
        public LdiApiSession(Microsoft.AspNetCore.Http.HttpContext httpContext)
        {
            // The header "ShowProcessingTime: true" (or the query ?showProcessingTime=true) asks for
            // the evaluation's processing time in the answer.
            var value = httpContext?.Request.Headers["ShowProcessingTime"].ToString();
            if (string.IsNullOrEmpty(value))
            {
                value = httpContext?.Request.Query["showProcessingTime"].ToString();
            }

            ShowProcessingTime = bool.TryParse(value, out var show) && show;
        }

        public bool ShowProcessingTime { get; }
    }
}
