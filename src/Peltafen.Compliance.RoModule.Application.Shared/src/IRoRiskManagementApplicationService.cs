/*
 * Declares the risk-map application service. It manages tree nodes (create, update, delete,
 * recover, read and load edit data) and reads the tree by children, filter, node, branch or path.
 * It also charts a node's evolution, lists linked controls and runs risk evaluations. Node and
 * evaluation ids are strings throughout, passed either bare or inside an EntityDto<string>.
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
    public interface IRoRiskManagementApplicationService : IApplicationService, ITransientDependency
    {
        Task<RoRiskMapDto> CreateOrUpdateRiskMapNode(RoRiskMapEditInput input);

        Task DeleteRiskMapNode(EntityDto<string> input);

        Task<RoRiskMapDto> GetRiskMapNode(EntityDto<string> input);

        Task<RoRiskMapNodeEditDto> GetRiskMapNodeEditData(RoRiskMapNodeEditInput input);

        Task<RoRiskMapDto[]> GetTreeChildren(RoGetTreeInput input);

        Task<RoRiskMapDto[]> GetTreeFiltered(RoGetTreeInput input);

        Task<RoRiskMapDto[]> GetTreeForNode(string id);

        Task<RoRiskMapDto[]> GetBranch(string parentId);

        Task RecoverRiskMapNode(EntityDto<string> input);

        /// <summary>
        /// The return type is written with its Chart prefix, which resolves through the imported
        /// Peltafen.Compliance namespace tree.
        /// </summary>
        Task<Chart.ChartDataWithSeries[]> GetRiskMapNodeEvolution(EntityDto<string> input);

        Task<RoRiskMapDto> CreateRiskMap(RoCreateRiskMapInput input);

        Task<RoControlDto[]> GetControlesAsociadosAlRiesgo(string riskId);
        Task<RoRiskMapDto[]> GetRiskMapPathForNode(EntityDto<string> input);

        /// <summary>
        /// Returns an evaluation id as a string, which GetEvaluation accepts.
        /// </summary>
        Task<string> CreateRiskEvaluationOrGetTheCurrentOne(RoCreateRiskEvaluationEditInput input);

        Task<RoRiskEvaluationDto> GetEvaluation(string id);

        Task RegisterRiskEvaluation(RoRiskEvaluationEditInput input);

        Task<RoRiskMapEvaluationDto[]> GetEvaluationHistoryFromEvaluation(EntityDto<string> input);

        /// <summary>
        /// Returns only an id string, not an evaluation DTO, so callers need a second call such as
        /// GetEvaluation to load the data.
        /// </summary>
        Task<string> FindWorstChildEvaluationIdOfRiskNode(string id);
    }
}
