/*
 * Contract for computing income statistics between two dates, grouped by a chart date interval,
 * and returned asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peltafen.Compliance.MultiTenancy.HostDashboard.Dto;

namespace Peltafen.Compliance.MultiTenancy.HostDashboard
{
    public interface IIncomeStatisticsService
    {
        Task<List<IncomeStastistic>> GetIncomeStatisticsData(DateTime startDate, DateTime endDate, ChartDateInterval dateInterval);
    }
}
