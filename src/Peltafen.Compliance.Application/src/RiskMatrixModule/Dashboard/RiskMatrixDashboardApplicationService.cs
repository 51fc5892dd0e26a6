/*
 * Serves tenant dashboard data about risk assessments and risk matrix configurations. Each method
 * first resolves the current tenant id and limits every query to that tenant. The chart methods
 * pass the input filters straight to the risk assessment repository. The person-type method also
 * adds a localized legend to the result. The matrix lookup reads configurations without change
 * tracking and maps them to DTOs.
 */
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.Localization;
using Abp.MultiTenancy;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.People;
using Peltafen.Compliance.RiskMatrix;
using Peltafen.Compliance.RiskMatrix.Parametrization;
using Peltafen.Compliance.RiskMatrix.Dashboard;

namespace Peltafen.Compliance.RiskMatrixModule.Dashboard
{
    /// <summary>
    /// Callers need the dashboard permission, and the service is only available on the tenant side,
    /// which is why every method can require a current tenant.
    /// </summary>
    [AbpAuthorize("Pages.Tenant.Dashboard"), MultiTenancySide(MultiTenancySides.Tenant)]
    public class RiskMatrixDashboardApplicationService : ComplianceAppServiceBase, IRiskMatrixDashboardApplicationService
    {
        private readonly RiskAssessmentRepository _riskAssessmentRepository;
        private readonly ILocalizationManager _localizationManager;

        private readonly IRepository<MatrixConfiguration, long> _matrixConfigurationRepository;

        public RiskMatrixDashboardApplicationService(ILocalizationManager localizationManager, IRepository<MatrixConfiguration, long> matrixConfigurationRepository, RiskAssessmentRepository riskAssessmentRepository)
        {
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _riskAssessmentRepository = riskAssessmentRepository;
            _matrixConfigurationRepository = matrixConfigurationRepository;
        }

        public async Task<ChartData[]> GetClientsCountByRiskChartData(ClientsCountByRiskInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            return await _riskAssessmentRepository.GetClientsCountByRiskChartDataAsync(tenantId, input.From, input.To, input.RiskMatrixIds);
        }

        public async Task<ClientsCountByRiskAndPersonTypeOutput> GetClientsCountByRiskAndPersonTypeChartData(ClientsCountByRiskAndPersonTypeInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // The legend key is built from the enum member name, so a PersonTypeId of a member
            // named Natural reads the "PersonType.Natural" entry from the People source.
            var personType = new PersonTypeDto()
            {
                Code = input.PersonTypeId.ToString(),
                Legend = _localizationManager.GetString("People", $"PersonType.{Enum.GetName(typeof(PersonType), input.PersonTypeId)}")
            };

            // Counts come back from the repository already filtered by tenant, person type, date
            // range and matrix ids; this method only wraps them with the legend.
            var data = await _riskAssessmentRepository.GetClientsCountByRiskAndPersonTypeChartDataAsync(tenantId, input.PersonTypeId, input.From, input.To, input.RiskMatrixIds);

            return new ClientsCountByRiskAndPersonTypeOutput()
            {
                PersonType = personType,
                Data = data
            };
        }

        /// <summary>
        /// Metodo que obtiene un listado de matrizes de riesgos si viene con matrix Id o si no viniera retorna todas las matrizes desde la base de datos
        /// </summary>
        public async Task<ListResultDto<MatrixConfigurationDto>> GetRiskMatrixesWithIds(GetRiskMatrixesWithIdInput input)
        {
            var tenantId = GetCurrentTenantIdOrCrash();

            // An empty Ids array disables the id filter and returns all of the tenant's matrices.
            // With ids present, only those ids that belong to the tenant are returned.
            var query =  _matrixConfigurationRepository.GetAll()
                .AsNoTracking()
                .Where(x => x.TenantId == tenantId && (input.Ids.Length == 0 || input.Ids.Contains(x.Id)));

            // AsNoTracking fits here because the entities are only read and mapped, never saved.
            var entities = await query.ToListAsync();
            return new ListResultDto<MatrixConfigurationDto>(ObjectMapper.Map<List<MatrixConfigurationDto>>(entities));
        }
    }
}
