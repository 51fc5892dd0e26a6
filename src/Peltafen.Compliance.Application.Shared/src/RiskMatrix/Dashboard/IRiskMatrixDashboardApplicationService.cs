/*
 * Dashboard contract for risk matrix charts. It returns client counts by risk as chart data, the
 * same counts split by person type, and risk matrix configurations selected by id.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.RiskMatrix.Parametrization;

namespace Peltafen.Compliance.RiskMatrix.Dashboard
{
    public interface IRiskMatrixDashboardApplicationService : IApplicationService
    {
        Task<ChartData[]> GetClientsCountByRiskChartData(ClientsCountByRiskInput input);

        Task<ClientsCountByRiskAndPersonTypeOutput> GetClientsCountByRiskAndPersonTypeChartData(ClientsCountByRiskAndPersonTypeInput input);
        
        Task<ListResultDto<MatrixConfigurationDto>> GetRiskMatrixesWithIds(GetRiskMatrixesWithIdInput input);
    }
}
