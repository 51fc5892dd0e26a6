/*
 * Declares the pending-tasks service: a summary call with no input and three paged queries that
 * share RoPendingTasksListInput. The paged queries cover control executions, action plans and risk
 * evaluations, and each returns ABP's PagedResultDto, which holds a total count and one page of
 * items.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.RoModule.Operational;

namespace Peltafen.Compliance.RoModule
{
    public interface IRoTasksApplicationService : IApplicationService, ITransientDependency
    {
        Task<RoPendingTasksListOutput> GetPendingTasksListData();
        Task<PagedResultDto<RoControlEjecucionDto>> GetPendingControlesEjecucion(RoPendingTasksListInput input);
        Task<PagedResultDto<RoPlanDeAccionDto>> GetPendingPlanesDeAccion(RoPendingTasksListInput input);
        Task<PagedResultDto<RoRiskMapEvaluationDto>> GetPendingRiskMapEvaluations(RoPendingTasksListInput input);

    }
}
