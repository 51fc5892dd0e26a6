/*
 * Serves tenant-scoped lookups over a risk-map tree that is stored as flat rows linked by
 * ParentId, and maps the results to option objects sorted by name. Rows whose ParentId is the
 * "__root__" marker count as top-level nodes. GetChildren and GetRootNodes each run one query,
 * while GetTreeForNodes walks each selected node upward through GetTreeNodeUpwardsRecursively and
 * collects everything into one flat list with no duplicates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Authorization;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.RoModule.Parametrization;

namespace Peltafen.Compliance.RoModule;

[AbpAuthorize("Ro.Tenant.RiskMap")]
[MultiTenancySide(MultiTenancySides.Tenant)]
public class RoRiskNodeSelectorApplicationService : RoApplicationServiceBase, IRoRiskNodeSelectorApplicationSevice
{
    private readonly IRepository<RoRiskMap,string> _roRiskMapRepository;

    public RoRiskNodeSelectorApplicationService(IRepository<RoRiskMap, string> roRiskMapRepository)
    {
        _roRiskMapRepository = roRiskMapRepository;
    }

    public async Task<RoRiskMapNodeOption[]> GetChildren(string id)
    {
        var tenantId = GetCurrentTenantOrCrash();
        var node =
            await _roRiskMapRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);
        
        // A node that belongs to another tenant raises the same error as a missing one, so callers
        // cannot tell the two cases apart.
        if (node is null || node.TenantId != tenantId)
        {
            throw new UserFriendlyException(L("RoRiskMap.Val.NodeNotFound"));
        }
        
        var children = await _roRiskMapRepository.GetAll().AsNoTracking()
            .Where(x => x.ParentId == node.Id)
            .OrderBy(x => x.Name)
            .ToArrayAsync();
        
        return ObjectMapper.Map<RoRiskMapNodeOption[]>(children);
    }

    public async Task<RoRiskMapNodeOption[]> GetRootNodes()
    {
        var tenantId = GetCurrentTenantOrCrash();
        
        var children = await _roRiskMapRepository.GetAll().AsNoTracking()
            .Where(x=> x.TenantId == tenantId && x.ParentId == "__root__")
            .OrderBy(x => x.Name)
            .ToArrayAsync();
        
        return ObjectMapper.Map<RoRiskMapNodeOption[]>(children);
    }
    
    [HttpPost]
    public async Task<RoRiskMapNodeOption[]> GetTreeForNodes(RoGetRiskTreeInput input)
    {
        var tenantId = GetCurrentTenantOrCrash();
        
        var nodes = await _roRiskMapRepository.GetAll().AsNoTracking()
            .Where(x=> x.TenantId == tenantId && input.NodeIds.Contains(x.Id))
            .ToArrayAsync();

        // Deduplication works by a linear Id check before each Add, so this list doubles as the
        // set of nodes already seen.
        var result = new List<RoRiskMap>(256);
        for (var i = 0; i < nodes.Length; i++)
        {
            var n = nodes[i];
            // A selected top-level node only needs itself. Other nodes are not added here, because
            // the upward walk adds them as children of their parent.
            if (n.ParentId == "__root__")
            {
                if (!result.Any(x=> x.Id == n.Id)) result.Add(n);
            }
            else
            {
                await GetTreeNodeUpwardsRecursively(result, n);
            }
        }
        
        // The result is one list sorted by name across all levels, not grouped by tree depth.
        return ObjectMapper.Map<RoRiskMapNodeOption[]>(result.OrderBy(x=> x.Name));
    }
    
    private async Task GetTreeNodeUpwardsRecursively(
        List<RoRiskMap> result,
        RoRiskMap node)
    {
        // If the parent row is missing, nothing is added and the walk ends for this branch.
        var parent = await _roRiskMapRepository.GetAll().AsNoTracking().FirstOrDefaultAsync(x => x.Id == node.ParentId);
        if (parent is not null)
        {
            if (!result.Any(x=> x.Id == parent.Id))
            {
                result.Add(parent);
            }

            // Every child of the parent is added, which includes the node that started this step.
            // Take C under B under A, where A is top level: this adds B and its children, then A
            // and its children.
            var children = await _roRiskMapRepository.GetAll().AsNoTracking()
                .Where(x => x.ParentId == parent.Id).ToArrayAsync();
            for (int i = 0; i < children.Length; i++)
            {
                if (!result.Any(x=> x.Id == children[i].Id))
                {
                    result.Add(children[i]);    
                }
            }

            // Recursion stops once the parent is top level, so A in the example is the last level
            // expanded.
            if (parent.ParentId != "__root__")
            {
                await GetTreeNodeUpwardsRecursively(result, parent);
            }
        }
    }
}
