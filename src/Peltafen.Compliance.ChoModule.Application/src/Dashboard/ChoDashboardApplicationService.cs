using Abp.Authorization;
using Microsoft.AspNetCore.Mvc;

using Peltafen.Compliance.Chart;

using System;
using System.Linq;
using System.Threading.Tasks;

namespace Peltafen.Compliance.ChoModule.Dashboard
{
    /// <summary>
    /// Every method here requires the "Cho" permission.
    /// </summary>
    [AbpAuthorize("Cho")]
    public class ChoDashboardApplicationService : ChoAppServiceBase, IChoDashboardApplicationService
    {
        private readonly CheckOneRepository _checkOneRepo;

        public ChoDashboardApplicationService(CheckOneRepository checkOneRepo)
        {
            _checkOneRepo = checkOneRepo;
        }

        /// <summary>
        /// Get chartData summarizing the number of evaluations by regulation within a time period
        /// </summary>        
        /// <param name="from">from date of time period</param>
        /// <param name="to">to date of time period</param>
        public async Task<ChartData[]> GetEvaluationsByRegulationsChartData(DateTime from, DateTime to)
        {
            // Both queries are scoped to the caller's tenant; a call without a current tenant
            // fails here instead of querying across tenants.
            var tenantId = GetCurrentTenantIdOrCrash();

            var data = await _checkOneRepo.GetEvaluationsByRegulationsChartData(tenantId, from, to);

            return data;
        }

        /// <summary>
        /// Get chartData summarizing Evaluations over a time period
        /// </summary>
        /// <param name="from">from date of time period</param>
        /// <param name="to">to date of time period</param>
        [HttpGet]
        public async Task<ChartData[]> GetEvaluationsChartData(DateTime from, DateTime to)
        {
            // Same tenant scoping as above; from and to are passed through unchanged to the
            // repository.
            var tenantId = GetCurrentTenantIdOrCrash();

            var data = await _checkOneRepo.GetEvaluationsChartData(tenantId, from, to);

            return data;
        }
    }
}
