/*
 * Declares the dashboard chart queries. Some take a from/to range, directly or inside
 * SituationBySourceKindInput. The evaluations-by-result and usage charts take no arguments and
 * come back split into periods.
 */
using System;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.LdiModule.Dashboard
{
    /// <summary>
    /// Chart data for the tenant's Ldi dashboard.
    /// </summary>
    public interface ILdiDashboardApplicationService : IApplicationService, ITransientDependency
    {
        /// <summary>
        /// Takes the range as two DateTime values. The result has one entry per user, with totals
        /// split into positives and negatives.
        /// </summary>
        Task<EvaluationCountByUserOutput[]> GetEvaluationCountByUser(DateTime from, DateTime to);

        Task<EvaluationsChartOutput> GetEvaluationsByEvaluationResultChartData();

        Task<CustomerUsageChartOutput> GetFunctionUsage();

        Task<ChartData[]> GetMatchesBySourceKindChartData(DateTime from, DateTime to);

        Task<SituationBySourceKindOutput> GetSituationBySourceKindChartData(SituationBySourceKindInput input);

        Task<HostSourceKindDto[]> GetRegisteredSourceKinds();
    }
}
