/*
 * Declares the application-service contract for controls and their executions. It covers creating,
 * editing, deleting and recovering controls, listing them, finding their linked risks, and
 * reading, starting and registering executions along with their history. Because the interface
 * derives from ITransientDependency, ABP registers implementations with a new instance for each
 * resolution.
 */
using Abp.Application.Services;
using Abp.Dependency;
using Abp.Threading;
using System.Threading.Tasks;
using Peltafen.Compliance.Chart;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.RoModule.Operational;
using Peltafen.Compliance.RoModule.Parametrization;
using Abp.Auditing;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.RoModule
{
    public interface IRoControlesApplicationService : IApplicationService, ITransientDependency
    {
        Task CreateOrUpdateControl(RoControlEditInput input);

        /// <summary>
        /// Delete, edit lookup and recover all take an EntityDto&lt;string&gt;, so control ids are
        /// strings.
        /// </summary>
        Task DeleteControl(EntityDto<string> input);

        Task<RoRiskMapDto[]> GetRiesgosAsociadosAlControl(string controlId);

        Task<FullPagedResultDto<RoControlDto>> GetControlesForList(NamePagedSortedAndFilteredWithShowDeletedItemsInputDto input);

        Task<RoControlEjecucionEditDto> GetControlEjecucion(string id);

        Task<RoControlEjecucionDto[]> GetEjecucionHistoryFromEjecucion(string id);

        Task RegisterControlEjecucion(RoControlEjecucionEditInput input);

        Task<RoControlEditDto> GetControlForEdit(EntityDto<string> input);

        Task<RoControlEjecucionHistDto> GetEjecucionHistoryForControl(string controlId);

        Task RecoverControl(EntityDto<string> input);

        /// <summary>
        /// Returns the execution id as a string, which GetControlEjecucion and
        /// GetEjecucionHistoryFromEjecucion accept.
        /// </summary>
        Task<string> CreateControlEjecucionOrGetTheCurrentOne(RoCreateControlEjecucionEditInput input);

    }
}
