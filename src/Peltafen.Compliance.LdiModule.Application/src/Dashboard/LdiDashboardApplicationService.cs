/*
 * Supplies tenant-side dashboard chart data. Most endpoints first resolve the current tenant id,
 * then hand the aggregation to the evaluation, evaluation-match or service-usage repository,
 * passing that id along with the date range or period count. Where a chart needs more than raw
 * rows, the repository result is wrapped in an output object: periods for the monthly charts, and
 * source-kind metadata for the situation chart. The source-kind repository is only used for direct
 * lookups by id.
 */
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.LdiModule;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    [AbpAuthorize("Ldi.Tenant.Ui")]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class LdiDashboardApplicationService : LdiApplicationServiceBase, ILdiDashboardApplicationService
    {
        /// <summary>
        /// Source kinds are read through the generic repository, while every aggregate query goes
        /// through the two dedicated evaluation repositories below.
        /// </summary>
        private readonly IRepository<HostSourceKind> _hostSourceKindRepo;
        private readonly EvaluationRepository _evaluationRepo;
        private readonly EvaluationMatchRepository _evaluationMatchRepo;

        public LdiDashboardApplicationService(IRepository<HostSourceKind> hostSourceKindRepo, EvaluationRepository evaluationRepo, EvaluationMatchRepository evaluationMatchRepo)
        {
            _hostSourceKindRepo = hostSourceKindRepo;
            _evaluationRepo = evaluationRepo;
            _evaluationMatchRepo = evaluationMatchRepo;
        }

        public async Task<EvaluationCountByUserOutput[]> GetEvaluationCountByUser(DateTime from, DateTime to)
        {
            // The tenant id is resolved before any query and passed explicitly, so each repository
            // call receives the caller's tenant rather than reading it itself.
            int tenantId = GetCurrentTenantIdOrCrash();
            return await _evaluationRepo.GetEvaluationCountByUserAsync(tenantId, from, to);
        }
        
        /// <summary>
        /// Returns the evaluations total for each evaluation result for the last 12 months. 
        /// </summary>
        [HttpGet]
        public async Task<EvaluationsChartOutput> GetEvaluationsByEvaluationResultChartData()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            var chartData = new EvaluationsChartOutput();
            // The 12 passed here is the period count, matching the twelve-month window in the
            // summary; changing it changes how many periods the chart receives.
            chartData.Periods = await _evaluationRepo.GetEvaluationsByEvaluationResultChartDataAsync(tenantId, 12);
            return chartData;
        }

        /// <summary>
        /// Returns the services total usage for each service for the last 12 months. 
        /// </summary>
        [HttpGet]
        public async Task<CustomerUsageChartOutput> GetFunctionUsage()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            var chartData = new CustomerUsageChartOutput();
            // ServiceUsageRepository is not injected here; it is inherited from
            // LdiApplicationServiceBase.
            chartData.Periods = await ServiceUsageRepository.GetServicesUsageAsync(tenantId, 12);
            return chartData;
        }

        /// <summary>
        /// Returns the customers total evaluations, grouped by source kind between the dates informed.
        /// </summary>
        [HttpGet]
        public async Task<ChartData[]> GetMatchesBySourceKindChartData(DateTime from, DateTime to)
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            return await _evaluationMatchRepo.GetMatchesBySourceKindChartDataAsync(tenantId, from, to);
        }

        /// <summary>
        /// Returns the situation workflow chart data for the evaluations, grouped by source kind.
        /// </summary>
        [HttpGet]
        public async Task<SituationBySourceKindOutput> GetSituationBySourceKindChartData(SituationBySourceKindInput input)
        {
            int tenantId = GetCurrentTenantIdOrCrash();

            // The source kind is looked up before the chart query so that an unknown SourceKindId
            // ends in a localized user-facing error. FirstOrDefaultAsync yields null when no row
            // has that id.
            var sourceKind = await _hostSourceKindRepo.FirstOrDefaultAsync(input.SourceKindId);
            if (sourceKind == null)
            {
                throw new Abp.UI.UserFriendlyException(L("Ldi.HostSourceKind.NotFound"));
            }

            var output = new SituationBySourceKindOutput();
            output.SourceKind = ObjectMapper.Map<HostSourceKindDto>(sourceKind);
            // From and To are forwarded unchanged together with the tenant id, so any date-range
            // rules live in the repository query.
            output.Data = await _evaluationMatchRepo.GetSituationBySourceKindChartDataAsync(tenantId, input.SourceKindId, input.From, input.To);
            return output;
        }

        /// <summary>
        /// Returns a list of source kinds registered for at least one known source. 
        /// </summary>
        public async Task<HostSourceKindDto[]> GetRegisteredSourceKinds()
        {
            // This is the only endpoint that does not resolve a tenant id; the registered ids come
            // straight from the evaluation repository.
            int[] registered = await _evaluationRepo.GetRegisteredSourceKindsAsync();

            // EF Core turns registered.Contains into an IN filter. When registered is empty, no
            // row matches and an empty array is returned.
            return await _hostSourceKindRepo.GetAll().Where(o => registered.Contains(o.Id)).Select(o => ObjectMapper.Map<HostSourceKindDto>(o)).ToArrayAsync();
        }
    }
}
