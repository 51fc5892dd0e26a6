/*
 * Provides two tenant-scoped workflow lookups: the organization units linked to a workflow
 * definition, and the users of one organization unit for a choice target. Each resolves the
 * current tenant, rejects a missing or other-tenant record with a localized error, then queries
 * the related repositories.
 */
using System.Linq;
using System.Threading.Tasks;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
		public async Task<OrganizationUnitDto[]> GetOrganizationUnitsDetailInWorkflow(string id)
        {
            var tenantId = GetCurrentTenantIdOrCrash();
            // Matching on TenantId as well as Id makes another tenant's definition look the same
            // as a missing one.
            var wflow = await _workflowDefinitionRepository.FirstOrDefaultAsync(x => x.Id == id && x.TenantId == tenantId);

            if (wflow == null)
            {
                throw new UserFriendlyException(L("Workflows.WorkflowDefinition.NotFound"));
            }

            // The link-table query nests inside this one as a membership test; a workflow with no
            // linked units yields an empty array, not an error.
            var ouList = await _organizationUnitRepository.GetAll()
                                                    .Where(ou => ou.TenantId == tenantId)
                                                    .Where(ou => _workflowDefinitionOURepository.GetAll().Where(wous => wous.WorkflowId == wflow.Id).Select(wous => wous.OrganizationUnitId).Contains(ou.Id))
                                                    .ToListAsync();
            return ObjectMapper.Map<OrganizationUnitDto[]>(ouList);
        }

		public async Task<ChoiceTargetOUUsers> GetOrganizationUnitUsersByChoiceTargetIdAsync(long organizationUnitId, string choiceTargetId){
            var tenantId = GetCurrentTenantIdOrCrash();
            var ou = await _organizationUnitRepository.FirstOrDefaultAsync(x => x.Id == organizationUnitId && x.TenantId == tenantId);

            if (ou == null)
            {
                throw new UserFriendlyException(L("Workflows.OrganizationUnit.NotFound"));
            }

            var items = new ChoiceTargetOUUsers{
                TargetId = choiceTargetId,
                OrganizationUnitId = ou.Id,
                OrganizationUnitName = ou.DisplayName
            };

            // ToArray runs this query at once, and the ids feed the Contains below; a unit without
            // members gives an empty Users list.
            var ouUsersIds = _userOrganizationUnitRepository.GetAll().Where(x => x.OrganizationUnitId == ou.Id).Select(x => x.UserId).ToArray();

            items.Users = await _userManager.Users
                                    .Where(x => ouUsersIds.Contains(x.Id))
                                    .OrderBy(x => x.Name)
                                    .ThenBy(x => x.Surname)
                                    .Select(x => new UserIdInfo{
                                        Id = x.Id,
                                        Name = string.Format("{0} {1}", x.Name, x.Surname).Trim()
                                    })
                                    .ToListAsync();
            return items;
        }  
    }
}
