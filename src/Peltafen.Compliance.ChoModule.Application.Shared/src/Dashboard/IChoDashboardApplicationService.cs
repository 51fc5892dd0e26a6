/*
 * Dashboard contract that returns chart series of evaluations for a from–to date range, both
 * overall and grouped by regulation.
 */
using System;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Dependency;
using Peltafen.Compliance.Chart;

namespace Peltafen.Compliance.ChoModule.Dashboard;

    public interface IChoDashboardApplicationService : IApplicationService, ITransientDependency
    {
        Task<ChartData[]> GetEvaluationsChartData(DateTime from, DateTime to);
        Task<ChartData[]> GetEvaluationsByRegulationsChartData(DateTime from, DateTime to);
    }
