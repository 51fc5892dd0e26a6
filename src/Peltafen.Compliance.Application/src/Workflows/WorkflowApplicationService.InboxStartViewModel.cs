/*
 * Builds the inbox start view for the session user: every organization unit they belong to or
 * lead, sorted by display name. Each unit is flagged when the user leads it.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Organizations;
using Peltafen.Compliance.Workflows.Inbox;

namespace Peltafen.Compliance.Workflows
{
    public partial class WorkflowApplicationService : ComplianceAppServiceBase, IWorkflowApplicationService
    {
        public async Task<InboxViewModel> GetInboxStartViewModel()
        {
            var context = await _dbContextProvider.GetDbContextAsync();
            // These two ID queries stay unexecuted and run as subqueries inside the organization
            // unit query below.
            var userOrganizationUnitIds = context.UserOrganizationUnits
                .AsNoTracking()
                .Where(x => x.UserId == AbpSession.UserId)
                .Select(x => x.OrganizationUnitId);

            var userIsLeaderOf = context.OrganizationUnitDetails
                .AsNoTracking()
                .Where(x => x.Leader_UserId == AbpSession.UserId)
                .Select(x => x.OrganizationUnitId);

            // The filter runs over the units themselves, so a unit the user both belongs to and
            // leads appears only once.
            var organizationUnits = await context.OrganizationUnits
                .AsNoTracking()
                .Where(x => userOrganizationUnitIds.Contains(x.Id)
                        || userIsLeaderOf.Contains(x.Id))
                .OrderBy(x => x.DisplayName)
                .Select(x => new UserOUnit(x.Id, x.DisplayName))
                .ToListAsync();

            foreach(var unit in organizationUnits)
            {
                // This runs one database query per unit, because the leader query has not been
                // executed yet.
                unit.IsLeader = userIsLeaderOf.Any(ouid => ouid == unit.OrganizationUnitId);
            }

            var res = new InboxViewModel()
            {
                OrganizationUnits = organizationUnits.ToArray()
            };
            return res;
        }
    }
}
