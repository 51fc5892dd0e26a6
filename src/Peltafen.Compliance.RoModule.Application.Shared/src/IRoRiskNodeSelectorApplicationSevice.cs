/*
 * Declares a read-only service for picking risk-map nodes. It returns root nodes, one node's
 * children by string id, and trees for the nodes given in RoGetRiskTreeInput, all as
 * RoRiskMapNodeOption arrays.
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
    public interface IRoRiskNodeSelectorApplicationSevice : IApplicationService, ITransientDependency
    {
        Task<RoRiskMapNodeOption[]> GetRootNodes();

        Task<RoRiskMapNodeOption[]> GetChildren(string id);

        Task<RoRiskMapNodeOption[]> GetTreeForNodes(RoGetRiskTreeInput input);
    }
}
