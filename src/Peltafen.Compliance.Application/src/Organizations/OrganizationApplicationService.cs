/*
 * Serves organization-unit lookups for the current tenant to authenticated callers.
 * GetOrganizationUnits returns every unit of the tenant. GetSessionUserOrganizationUnits returns
 * the units the session user belongs to or leads, each flagged with whether the user leads it. All
 * queries are read-only, with no change tracking.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.MultiTenancy;
using Abp.Organizations;
using Peltafen.Compliance.Organizations.Dto;
using Peltafen.Compliance.OrganizationUnitEx;

namespace Peltafen.Compliance.Organizations
{
    [AbpAuthorize]
    [MultiTenancySide(MultiTenancySides.Tenant)]
    public class OrganizationApplicationService : ComplianceAppServiceBase, IOrganizationApplicationService
    {
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;

        private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;

        public OrganizationApplicationService(
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
            IRepository<OrganizationUnitDetails, long> organizationUnitDetailsReposiory)
        {
            _organizationUnitRepository = organizationUnitRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
            _organizationUnitDetailsRepository = organizationUnitDetailsReposiory;
        }
        public async Task<OrganizationUnitDto[]> GetOrganizationUnits()
        {
            int tenantId = GetCurrentTenantIdOrCrash();
            // The tenant id is taken once and compared explicitly, so only the current tenant's
            // units are loaded.
            var ourArray = await _organizationUnitRepository.GetAll()
                                            .AsNoTracking()
                                            .Where(x => x.TenantId == tenantId)
                                            .ToArrayAsync();
            return ObjectMapper.Map<OrganizationUnitDto[]>(ourArray);
        }


        public async Task<UserOUnit[]> GetSessionUserOrganizationUnits()
        {
            // This query and the next one stay unexecuted IQueryables, so EF Core builds them into
            // the units query as subqueries.
            var userOrganizationUnitIds = _userOrganizationUnitRepository.GetAll()
                                                      .AsNoTracking()
                                                      .Where(x => x.UserId == AbpSession.UserId)
                                                      .Select(x => x.OrganizationUnitId);

            var userIsLeaderOf = _organizationUnitDetailsRepository.GetAll()
                                            .AsNoTracking()
                                            .Where(x => x.Leader_UserId == AbpSession.UserId)
                                            .Select(x => x.OrganizationUnitId);

            // Each unit is selected once even when the user is both a member and its leader,
            // because the filter runs over the unit table itself. Example: a member of A who leads
            // B gets both A and B, sorted by display name.
            var units = _organizationUnitRepository.GetAll()
                                            .AsNoTracking()
                                            .Where(x => userOrganizationUnitIds.Contains(x.Id) || userIsLeaderOf.Contains(x.Id))
                                            .OrderBy(x => x.DisplayName)
                                            .Select(x => new UserOUnit(x.Id, x.DisplayName));

            var result = await units.ToListAsync();

            foreach (var unit in result)
                unit.IsLeader = userIsLeaderOf.Any(ouid => ouid == unit.OrganizationUnitId);

            return result.ToArray();
        }
    }
}
