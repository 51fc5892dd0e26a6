/*
 * Provides administration operations over the organization unit tree, along with per-unit details,
 * user positions and levels. Reads join the framework's OrganizationUnit entity with an
 * OrganizationUnitDetails row for each unit, which CreateOrganizationUnit inserts next to the
 * unit, and map the results to DTOs through ObjectMapper. Membership changes go through
 * UserManager and RoleManager. A separate OrganizationUnitUserPosition table links a user in a
 * unit to a position, and its rows are inserted and deleted together with membership. Moves and
 * detail edits enforce a hierarchy by level name: a unit at the "empresa" level must be a root,
 * and a "sucursal" unit may only sit under an "empresa" unit.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Abp.Authorization;
using Abp.Authorization.Users;
using Abp.Collections.Extensions;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Extensions;
using Abp.Linq.Extensions;
using Abp.Localization;
using Abp.Organizations;
using Abp.UI;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Threading.Tasks;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Authorization.Roles;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.OrganizationUnitEx;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Organizations
{
    /// <summary>
    /// The class-level permission is needed for every method here; methods that carry their own
    /// AbpAuthorize attribute also need that narrower permission.
    /// </summary>
    [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits)]
    public class OrganizationUnitAppService : ComplianceAppServiceBase, IOrganizationUnitAppService
    {
        private readonly OrganizationUnitManager _organizationUnitManager;
        private readonly IRepository<OrganizationUnit, long> _organizationUnitRepository;
        private readonly IRepository<UserOrganizationUnit, long> _userOrganizationUnitRepository;
        private readonly IRepository<OrganizationUnitRole, long> _organizationUnitRoleRepository;
        /// <summary>
        /// Holds the extra record for each unit, found by OrganizationUnitId, that carries its
        /// level, leader, empresa and sucursal links, description and mail; most methods look it up
        /// with FirstOrDefaultAsync on that key.
        /// </summary>
        private readonly IRepository<OrganizationUnitDetails, long> _organizationUnitDetailsRepository;
        /// <summary>
        /// Link rows of (unit, user, position); a member may have no row here, which is why
        /// GetOrganizationUnitUsers left-joins this table.
        /// </summary>
        private readonly IRepository<OrganizationUnitUserPosition, long> _organizationUnitUserPositionRepository;
        private readonly IRepository<UserPosition, long> _userPositionRepository;
        /// <summary>
        /// Level entities; every rule in this class compares Level.Name lowercased against
        /// "empresa" or "sucursal", so a level's name decides its role in the hierarchy.
        /// </summary>
        private readonly IRepository<Level, long> _organizationUnitLevelRepository;
        private readonly IRepository<Empresa> _empresaRepository;
        private readonly IRepository<Sucursal> _sucursalRepository;

        private readonly RoleManager _roleManager;

        public OrganizationUnitAppService(
            OrganizationUnitManager organizationUnitManager,
            IRepository<OrganizationUnit, long> organizationUnitRepository,
            IRepository<UserOrganizationUnit, long> userOrganizationUnitRepository,
            IRepository<OrganizationUnitRole, long> organizationUnitRoleRepository,
            IRepository<OrganizationUnitDetails, long> organizationUnitDetailsRepository,
            IRepository<OrganizationUnitUserPosition, long> organizationUnitUserPositionRepository,
            IRepository<UserPosition, long> userPositionRepository,
            IRepository<Level, long> organizationUnitLevelRepository,
            IRepository<Empresa> empresaRepository,
            IRepository<Sucursal> sucursalRepository,
            RoleManager roleManager
        )
        {
            _organizationUnitManager = organizationUnitManager;
            _organizationUnitRepository = organizationUnitRepository;
            _userOrganizationUnitRepository = userOrganizationUnitRepository;
            _organizationUnitRoleRepository = organizationUnitRoleRepository;
            _organizationUnitDetailsRepository = organizationUnitDetailsRepository;
            _organizationUnitUserPositionRepository = organizationUnitUserPositionRepository;
            _userPositionRepository = userPositionRepository;
            _organizationUnitLevelRepository = organizationUnitLevelRepository;
            _empresaRepository = empresaRepository;
            _sucursalRepository = sucursalRepository;
            _roleManager = roleManager;
        }

        /// <summary>
        /// Runs three queries (all units, member counts and role counts, both grouped in the
        /// database), then joins them in memory, so the cost does not grow with one query per unit.
        /// </summary>
        public async Task<ListResultDto<OrganizationUnitDto>> GetOrganizationUnits()
        {
            var organizationUnits = await _organizationUnitRepository.GetAllListAsync();

            // The dictionary maps unit id to the number of membership rows; units with no members
            // have no key at all.
            var memberCounts = await _userOrganizationUnitRepository.GetAll().GroupBy(x => x.OrganizationUnitId)
                .Select(groupedUsers => new { organizationUnitId = groupedUsers.Key, count = groupedUsers.Count() })
                .ToDictionaryAsync(x => x.organizationUnitId, y => y.count);

            var roleCounts = await _organizationUnitRoleRepository.GetAll().GroupBy(x => x.OrganizationUnitId)
                .Select(groupedRoles => new { organizationUnitId = groupedRoles.Key, count = groupedRoles.Count() })
                .ToDictionaryAsync(x => x.organizationUnitId, y => y.count);

            var dto = organizationUnits.Select(ou =>
            {
                var organizationUnitDto = ObjectMapper.Map<OrganizationUnitDto>(ou);
                // The ContainsKey guard turns a missing key into 0; for example, with memberCounts
                // {5: 3}, unit 5 gets 3 and unit 6 gets 0 instead of a KeyNotFoundException.
                organizationUnitDto.MemberCount = memberCounts.ContainsKey(ou.Id) ? memberCounts[ou.Id] : 0;
                organizationUnitDto.RoleCount = roleCounts.ContainsKey(ou.Id) ? roleCounts[ou.Id] : 0;
                return organizationUnitDto;
            }).ToList();

            return new ListResultDto<OrganizationUnitDto>(dto);
        }

        /// <summary>
        /// Lists the members of one unit with the time they were added and their position, paged
        /// and sorted by the caller.
        /// </summary>
        public async Task<PagedResultDto<OrganizationUnitUserListDto>> GetOrganizationUnitUsers(GetOrganizationUnitUsersInput input)
        {
            // Users are inner-joined to their membership rows. Position links are then left-joined
            // on the (user, unit) pair, so a user with no position in this unit still appears,
            // with userPosition null. The casts to long? give both sides of the composite key the
            // same anonymous type, which the join needs.
            var query = from user in UserManager.Users
                join ouUser in _userOrganizationUnitRepository.GetAll() on user.Id equals ouUser.UserId
                join ouUserPosition in _organizationUnitUserPositionRepository.GetAll()
                    on new { UserId = (long?)ouUser.UserId, OrganizationUnitId = (long?)ouUser.OrganizationUnitId }
                    equals new { UserId = (long?)ouUserPosition.UserId, OrganizationUnitId = (long?)ouUserPosition.OrganizationUnitId } into ouup
                from ouUserPosition in ouup.DefaultIfEmpty()
                join userPosition in _userPositionRepository.GetAll() on (long?)ouUserPosition.PositionId equals (long?)userPosition.Id into userp
                from userPosition in userp.DefaultIfEmpty()
                where ouUser.OrganizationUnitId == input.OrganizationUnitId
                select new { ouUser, user, userPosition };

            // The count runs on the unpaged query, so totalCount covers every page and not only
            // the rows returned.
            var totalCount = await query.CountAsync();
            var items = await query
                .OrderBy(input.Sorting ?? "user.name")
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<OrganizationUnitUserListDto>(
                totalCount,
                items.Select(item =>
                {
                    var organizationUnitUser = ObjectMapper.Map<OrganizationUnitUserListDto>(item.user);
                    organizationUnitUser.AddedTime = item.ouUser.CreationTime;
                    // For a member without a position link, item.userPosition is null here because
                    // of the left joins above.
                    organizationUnitUser.Position = ObjectMapper.Map<UserPositionDto>(item.userPosition);

                    return organizationUnitUser;
                }).ToList()
            );
        }

        /// <summary>
        /// Lists the roles assigned to one unit, with the time each was added; it counts first and
        /// then pages, like GetOrganizationUnitUsers.
        /// </summary>
        public async Task<PagedResultDto<OrganizationUnitRoleListDto>> GetOrganizationUnitRoles(GetOrganizationUnitRolesInput input)
        {
            var query = from ouRole in _organizationUnitRoleRepository.GetAll()
                join role in _roleManager.Roles on ouRole.RoleId equals role.Id
                where ouRole.OrganizationUnitId == input.OrganizationUnitId
                select new { ouRole, role };

            var totalCount = await query.CountAsync();
            var items = await query
                .OrderBy(input.Sorting ?? "role.displayname")
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<OrganizationUnitRoleListDto>(
                totalCount,
                items.Select(item =>
                {
                    var organizationUnitRole = ObjectMapper.Map<OrganizationUnitRoleListDto>(item.role);
                    organizationUnitRole.AddedTime = item.ouRole.CreationTime;
                    return organizationUnitRole;
                }).ToList()
            );
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<OrganizationUnitDto> CreateOrganizationUnit(CreateOrganizationUnitInput input)
        {
            // The unit is created under input.ParentId; a null ParentId makes it a root.
            var organizationUnit = new OrganizationUnit(AbpSession.TenantId, input.DisplayName, input.ParentId);
            await _organizationUnitManager.CreateAsync(organizationUnit);
            // Saving here lets the database assign organizationUnit.Id; the details row below
            // stores that id, so it must exist before the row is built.
            await CurrentUnitOfWork.SaveChangesAsync();

            // The new details row holds only the tenant and unit id; level, leader, empresa,
            // sucursal, description and mail are filled later through
            // UpdateOrganizationUnitDetails.
            var ouDetail = new OrganizationUnitDetails(AbpSession.TenantId, organizationUnit.Id);
            await _organizationUnitDetailsRepository.InsertAsync(ouDetail);

            return ObjectMapper.Map<OrganizationUnitDto>(organizationUnit);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<OrganizationUnitDto> UpdateOrganizationUnit(UpdateOrganizationUnitInput input)
        {
            // GetAsync throws when no unit has this id, so a missing unit never reaches the
            // rename.
            var organizationUnit = await _organizationUnitRepository.GetAsync(input.Id);
            organizationUnit.DisplayName = input.DisplayName;
            await _organizationUnitManager.UpdateAsync(organizationUnit);

            // The returned DTO gets its member count from a fresh query; RoleCount is not filled
            // on this path.
            return await CreateOrganizationUnitDto(organizationUnit);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<OrganizationUnitDto> MoveOrganizationUnit(MoveOrganizationUnitInput input)
        {
            var ouDetailToMove = await _organizationUnitDetailsRepository.FirstOrDefaultAsync(x => x.OrganizationUnitId == input.Id);

            if (ouDetailToMove != null)
            {
                if (ouDetailToMove.LevelId != null)
                {
                    Level ouLevel = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == ouDetailToMove.LevelId);

                    if (ouLevel != null)
                    {
                        // ToLower makes the check case-insensitive, so "Empresa" and "EMPRESA"
                        // both match; a non-null NewParentId means the move would put an "empresa"
                        // unit under another unit.
                        if (ouLevel.Name.ToLower() == "empresa")
                        {
                            if (input.NewParentId != null)
                            {
                                throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "EnterpriseNotRootTreeOnMoveErrorMessage"));
                            }
                        }

                        if (ouLevel.Name.ToLower() == "sucursal")
                        {
                            // Moving a "sucursal" unit to the root (NewParentId null) is allowed;
                            // only a move under a parent checks that parent's level.
                            if (input.NewParentId != null)
                            {
                                var ouDetailNewParent = await _organizationUnitDetailsRepository.FirstOrDefaultAsync(x => x.OrganizationUnitId == input.NewParentId);

                                // The target parent must itself carry a level; a parent whose
                                // details row has LevelId null rejects the move with its own
                                // message.
                                if (ouDetailNewParent.LevelId == null)
                                {
                                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "ParentOUNotSetLevelOnMoveErrorMessage"));
                                }
                                else
                                {
                                    var ouLevelNewParent = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == ouDetailNewParent.LevelId);

                                    if (ouLevelNewParent.Name.ToLower() != "empresa")
                                    {
                                        throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "BranchNotOnEnterpriseLevelErrorMessage"));
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Validation is complete at this point, so the manager moves the unit. The unit is
            // then loaded again so the returned DTO shows its new parent and code.
            await _organizationUnitManager.MoveAsync(input.Id, input.NewParentId);
            var organizationUnit = await _organizationUnitRepository.GetAsync(input.Id);

            return await CreateOrganizationUnitDto(organizationUnit);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task DeleteOrganizationUnit(EntityDto<long> input)
        {
            // Rows that link users and roles to this unit id are removed first, then the details
            // row, and last the unit itself through the manager.
            await _userOrganizationUnitRepository.DeleteAsync(x => x.OrganizationUnitId == input.Id);
            await _organizationUnitRoleRepository.DeleteAsync(x => x.OrganizationUnitId == input.Id);

            await _organizationUnitDetailsRepository.DeleteAsync(x => x.OrganizationUnitId == input.Id);
            await _organizationUnitManager.DeleteAsync(input.Id);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task RemoveUserFromOrganizationUnit(UserToOrganizationUnitInput input)
        {
            // Removes the membership, then the position link for the same (user, unit) pair, so
            // the user keeps no position in a unit they have left; when no link exists, the delete
            // matches nothing.
            await UserManager.RemoveFromOrganizationUnitAsync(input.UserId, input.OrganizationUnitId);

            await _organizationUnitUserPositionRepository.DeleteAsync(x => x.UserId == input.UserId && x.OrganizationUnitId == input.OrganizationUnitId);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageRoles)]
        public async Task RemoveRoleFromOrganizationUnit(RoleToOrganizationUnitInput input)
        {
            // Only the role assignment changes; roles have no position table, so nothing else is
            // deleted.
            await _roleManager.RemoveFromOrganizationUnitAsync(input.RoleId, input.OrganizationUnitId);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task AddUsersToOrganizationUnit(UsersToOrganizationUnitInput input)
        {
            // UserIds and Positions are read as parallel arrays: Positions[i] is the position for
            // UserIds[i]. Positions therefore needs at least as many entries as UserIds, or
            // indexing it throws partway through the loop.
            for (var i = 0; i < input.UserIds.Length; i++)
            {
                long userId = input.UserIds[i];
                await UserManager.AddToOrganizationUnitAsync(userId, input.OrganizationUnitId);

                // A position link row is inserted for each user added, tying the chosen position
                // to this (unit, user) pair.
                var ouUserPosition = new OrganizationUnitUserPosition(input.OrganizationUnitId, userId, input.Positions[i]);
                await _organizationUnitUserPositionRepository.InsertAsync(ouUserPosition);
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageRoles)]
        public async Task AddRolesToOrganizationUnit(RolesToOrganizationUnitInput input)
        {
            foreach (var roleId in input.RoleIds)
            {
                // The session tenant is passed so the role assignment belongs to the caller's
                // tenant.
                await _roleManager.AddToOrganizationUnitAsync(roleId, input.OrganizationUnitId, AbpSession.TenantId);
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task<PagedResultDto<NameValueDto>> FindUsers(FindOrganizationUnitUsersInput input)
        {
            // This stays an IQueryable rather than a list, so the Contains below is translated
            // into the SQL of the outer query and member ids are never loaded into memory.
            var userIdsInOrganizationUnit = _userOrganizationUnitRepository.GetAll()
                .Where(uou => uou.OrganizationUnitId == input.OrganizationUnitId)
                .Select(uou => uou.UserId);

            // Candidates are users not yet in the unit. When Filter is null, empty or whitespace,
            // WhereIf skips the substring match over name, surname, user name and email.
            var query = UserManager.Users
                .Where(u => !userIdsInOrganizationUnit.Contains(u.Id))
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), u =>
                   u.Name.Contains(input.Filter) ||
                   u.Surname.Contains(input.Filter) ||
                   u.UserName.Contains(input.Filter) ||
                   u.EmailAddress.Contains(input.Filter)
                );

            var userCount = await query.CountAsync();
            // Ordering by name and then surname gives paging a stable order; the count above is
            // taken before paging, so it is the total.
            var users = await query
                .OrderBy(u => u.Name)
                .ThenBy(u => u.Surname)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<NameValueDto>(
                userCount,
                users.Select(u =>
                     new NameValueDto(
                         u.FullName + " (" + u.EmailAddress + ")",
                         u.Id.ToString()
                         )
                     ).ToList()
                   );
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageRoles)]
        public async Task<PagedResultDto<NameValueDto>> FindRoles(FindOrganizationUnitRolesInput input)
        {
            // Follows the same pattern as FindUsers for roles: roles already assigned to the unit
            // are excluded through a subquery, and the filter matches display name or name.
            var roleIdsInOrganizationUnit = _organizationUnitRoleRepository.GetAll()
                .Where(uou => uou.OrganizationUnitId == input.OrganizationUnitId)
                .Select(uou => uou.RoleId);

            var query = _roleManager.Roles
                .Where(u => !roleIdsInOrganizationUnit.Contains(u.Id))
                .WhereIf(!input.Filter.IsNullOrWhiteSpace(), u => u.DisplayName.Contains(input.Filter) || u.Name.Contains(input.Filter));

            var roleCount = await query.CountAsync();
            var roles = await query
                .OrderBy(u => u.DisplayName)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<NameValueDto>(
                roleCount,
                roles.Select(u =>
                     new NameValueDto(u.DisplayName, u.Id.ToString())
                    ).ToList()
                );
        }

        /// <summary>
        /// Maps the unit and adds its member count from a count query on the membership table; this
        /// backs the results of both UpdateOrganizationUnit and MoveOrganizationUnit.
        /// </summary>
        private async Task<OrganizationUnitDto> CreateOrganizationUnitDto(OrganizationUnit organizationUnit)
        {
            var dto = ObjectMapper.Map<OrganizationUnitDto>(organizationUnit);
            dto.MemberCount = await _userOrganizationUnitRepository.CountAsync(uou => uou.OrganizationUnitId == organizationUnit.Id);
            return dto;
        }

        /// <summary>
        /// Delegates to the private overload, which enriches the details with leader, empresa,
        /// sucursal and level objects.
        /// </summary>
        public async Task<OrganizationUnitDetailsDto> GetOrganizationUnitDetails(GetOrganizationUnitDetailsInput input)
        {
            return await GetOrganizationUnitDetails(input.OrganizationUnitId);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<OrganizationUnitDetailsDto> UpdateOrganizationUnitDetails(EditOrganizationUnitDetailsInput input)
        {
            // The details row is expected to exist, since CreateOrganizationUnit inserts one for
            // each unit.
            var organizationUnitDetails = await _organizationUnitDetailsRepository.FirstOrDefaultAsync(x => x.OrganizationUnitId == input.OrganizationUnitId);
            // The previous level is captured before LevelId is overwritten below; the else branch
            // needs it to tell whether the unit is leaving an "empresa" or "sucursal" level.
            var oldLevelId = organizationUnitDetails.LevelId;


            if (input.EmpresaId != null)
            {
                // Counts other details rows (its own row is excluded by Id) that already use the
                // same EmpresaId and SucursalId. For example, if unit A holds empresa 3 and
                // sucursal 7, giving unit B empresa 3 and sucursal 7 throws, while empresa 3 and
                // sucursal 8 passes.
                var countExistingOrganizationUnit = await _organizationUnitDetailsRepository.CountAsync(x => x.Id != organizationUnitDetails.Id && x.EmpresaId == input.EmpresaId && x.SucursalId == input.SucursalId);
                if (countExistingOrganizationUnit > 0)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "OrganizationUnitDetails.EmpresaSucursal.Duplicated"));
                }
            }

            organizationUnitDetails.Description = input.Description;
            organizationUnitDetails.Mail = input.Mail;
            organizationUnitDetails.Leader_UserId = input.Leader_UserId;
            // SucursalId is kept only when an EmpresaId is given; input with empresa null and
            // sucursal 7 stores null for both.
            organizationUnitDetails.EmpresaId = input.EmpresaId != null ? input.EmpresaId : null;
            organizationUnitDetails.SucursalId = input.EmpresaId != null ? input.SucursalId : null ;
            // These assignments change the tracked entity before validation. When a rule below
            // throws, the unit of work does not complete, so none of them is saved.
            organizationUnitDetails.LevelId = input.LevelId;

            // Level checks run only if the unit has a level now or had one before; with both null
            // there is nothing to validate.
            if (input.LevelId != null || oldLevelId != null)
            {
                // A null input.LevelId matches no level, so clearing the level takes the else
                // branch below.
                var inputLevel = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == input.LevelId);

                // When the new level is "empresa" or "sucursal", only the parent matters; a root
                // unit passes both cases.
                if (inputLevel != null && (inputLevel.Name.ToLower() == "empresa" || inputLevel.Name.ToLower() == "sucursal"))
                {
                    var organizationUnit = await _organizationUnitRepository.FirstOrDefaultAsync(o => o.Id == input.OrganizationUnitId);

                    if (organizationUnit.ParentId != null)
                    {
                        // A non-root unit can never be "empresa"; reaching the code after this
                        // check means the new level is "sucursal".
                        if (inputLevel.Name.ToLower() == "empresa")
                        {
                            throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "EnterpriseNotRootTreeErrorMessage"));
                        }

                        var organizationUnitDetailsParent = await _organizationUnitDetailsRepository.FirstOrDefaultAsync(o => o.OrganizationUnitId == organizationUnit.ParentId);

                        // When the parent has no details row, the "sucursal" level is accepted
                        // without further checks.
                        if (organizationUnitDetailsParent != null)
                        {
                            if (organizationUnitDetailsParent.LevelId == null)
                            {
                                throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "ParentOUNotSetLevelErrorMessage"));
                            }
                            else
                            {
                                var ouLevelParent = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == organizationUnitDetailsParent.LevelId);

                                // A "sucursal" unit's parent must be at the "empresa" level; for
                                // example, a parent whose level has any other name is rejected.
                                if (ouLevelParent.Name.ToLower() != "empresa")
                                {
                                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "BranchNotOnEnterpriseLevelErrorMessage"));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Reached when the new level is none or has another name. If the old level was
                    // "empresa" or "sucursal", the unit may not drop it while any direct child is
                    // at the "sucursal" level. For example, an "empresa" unit with a "sucursal"
                    // child cannot switch to another level.
                    var currentLevel = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == oldLevelId);

                    if (currentLevel != null && (currentLevel.Name.ToLower() == "empresa" || currentLevel.Name.ToLower() == "sucursal"))
                    {
                        // Passing false to FindChildrenAsync returns only direct children, so
                        // grandchildren at the "sucursal" level do not block the change.
                        var ouChilds = await _organizationUnitManager.FindChildrenAsync((long?)input.OrganizationUnitId, false);
                        if (ouChilds != null && ouChilds.Count > 0)
                        {
                            // The child ids are compared with Contains, so the query loads only
                            // the details rows that belong to those children.
                            var ouDetailsChilds = await _organizationUnitDetailsRepository.GetAllListAsync(x => ouChilds.Select(s => s.Id).Contains( x.OrganizationUnitId));

                            if (ouDetailsChilds != null && ouDetailsChilds.Count > 0)
                            {
                                // Children without a level are skipped, so the cast to long only
                                // ever sees non-null values.
                                IEnumerable<long> levelsIdChild = ouDetailsChilds.Where(w => w.LevelId != null).Select(s => (long)s.LevelId);

                                var ouLevel = await _organizationUnitLevelRepository.GetAllListAsync(x => levelsIdChild.Contains(x.Id));

                                if (ouLevel.Any(a => a.Name.ToLower() == "sucursal"))
                                {
                                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "OUWithBranchLevelChildErrorMessage"));
                                }

                            }
                        }
                    }
                }
            }

            // The row is saved only after every check has passed, then read back so the caller
            // receives the leader, empresa, sucursal and level objects.
            await _organizationUnitDetailsRepository.UpdateAsync(organizationUnitDetails);
            return await GetOrganizationUnitDetails(organizationUnitDetails.OrganizationUnitId);

        }

        /// <summary>
        /// Loads the unit's details row and maps it. Each of the leader user, empresa, sucursal and
        /// level is then looked up only when its id is set, and attached only when the record is
        /// found. Every step first checks that details is not null.
        /// </summary>
        private async Task<OrganizationUnitDetailsDto> GetOrganizationUnitDetails(long organizationUnitId)
        {
            var organizationUnitDetail = await _organizationUnitDetailsRepository.FirstOrDefaultAsync(x => x.OrganizationUnitId == organizationUnitId);
            var details = ObjectMapper.Map<OrganizationUnitDetailsDto>(organizationUnitDetail);

            if (details != null)
            {
                if (details.Leader_UserId != null)
                {
                    // The leader is looked up among all users, not only among members of this
                    // unit.
                    var user = UserManager.Users.FirstOrDefault(x => x.Id == details.Leader_UserId);
                    if (user != null)
                    {
                        var userMap = ObjectMapper.Map<OrganizationUnitUserListDto>(user);
                        details.Leader = userMap;
                    }
                }
            }

            if (details != null)
            {
                if (details.EmpresaId != null)
                {
                    // AsNoTracking keeps these read-only lookups out of the change tracker, since
                    // the entities are only mapped to DTOs.
                    var empresa = _empresaRepository.GetAll().AsNoTracking().FirstOrDefault(x => x.Id == details.EmpresaId);
                    if (empresa != null)
                    {
                        details.Empresa = ObjectMapper.Map<EmpresaDto>(empresa);
                    }
                }
            }

            if (details != null)
            {
                if (details.SucursalId != null)
                {
                    var sucursal = _sucursalRepository.GetAll().AsNoTracking().FirstOrDefault(x => x.Id == details.SucursalId);
                    if (sucursal != null)
                    {
                        details.Sucursal = ObjectMapper.Map<SucursalDto>(sucursal);
                    }
                }
            }

            if (details != null)
            {
                if (details.LevelId != null)
                {
                    var level = _organizationUnitLevelRepository.FirstOrDefault(x => x.Id == details.LevelId);
                    if (level != null)
                    {
                        LevelDto levelMap = ObjectMapper.Map<LevelDto>(level);
                        details.Level = levelMap;
                    }
                }
            }

            return details;
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<PagedResultDto<NameValueDto>> FindLeaders(FindOrganizationUnitUsersInput input)
        {
            // The details are read only to find the current leader; with no details row or no
            // leader set, no user is excluded.
            var details = await GetOrganizationUnitDetails(input.OrganizationUnitId);
            IQueryable<User> query;

            if (details != null)
            {
                if (details.Leader_UserId != null)
                {
                    query = UserManager.Users.Where(u => u.Id != details.Leader_UserId).WhereIf(!input.Filter.IsNullOrWhiteSpace(), u =>
                        u.Name.Contains(input.Filter) ||
                        u.Surname.Contains(input.Filter) ||
                        u.UserName.Contains(input.Filter) ||
                        u.EmailAddress.Contains(input.Filter));
                }
                else
                {
                    query = UserManager.Users.WhereIf(!input.Filter.IsNullOrWhiteSpace(), u =>
                        u.Name.Contains(input.Filter) ||
                        u.Surname.Contains(input.Filter) ||
                        u.UserName.Contains(input.Filter) ||
                        u.EmailAddress.Contains(input.Filter));
                }
            }
            else
            {
                query = UserManager.Users.WhereIf(!input.Filter.IsNullOrWhiteSpace(), u =>
                        u.Name.Contains(input.Filter) ||
                        u.Surname.Contains(input.Filter) ||
                        u.UserName.Contains(input.Filter) ||
                        u.EmailAddress.Contains(input.Filter));
            }

            // The count runs before paging, and the list is sorted by name and then surname, the
            // same as FindUsers.
            var userCount = await query.CountAsync();
            var users = await query
                .OrderBy(u => u.Name)
                .ThenBy(u => u.Surname)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<NameValueDto>(
                userCount,
                users.Select(u =>
                     new NameValueDto(
                         u.FullName + " (" + u.EmailAddress + ")",
                         u.Id.ToString()
                         )
                     ).ToList()
                   );
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task<ListResultDto<UserPositionDto>> GetAllUserPositions()
        {
            // Restricts the list to the session's tenant with an explicit TenantId comparison, so
            // a tenant sees its own positions and the host sees host positions.
            var userPosition = await _userPositionRepository.GetAllListAsync(x => x.TenantId == AbpSession.TenantId);
            return new ListResultDto<UserPositionDto>(userPosition.Select(up => ObjectMapper.Map<UserPositionDto>(up)).ToList());
        }

        public async Task<PagedResultDto<UserPositionDto>> FindUserPositions(PagedAndFilteredInputDto input)
        {
            // This is the paged and filtered form of GetAllUserPositions: it matches the filter
            // against Name, sorts by Name, and counts before paging.
            var query = _userPositionRepository.GetAll().Where(x => x.TenantId == AbpSession.TenantId).WhereIf(!input.Filter.IsNullOrWhiteSpace(), u => u.Name.Contains(input.Filter));

            var userPositionsCount = await query.CountAsync();
            var userPositions = await query
                .OrderBy(u => u.Name)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<UserPositionDto>(
                userPositionsCount,
                userPositions.Select(u => ObjectMapper.Map<UserPositionDto>(u)).ToList()
            );
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task DeleteUserPosition(EntityDto<long> input)
        {
            // An unknown id throws DeleteUserPositionErrorMessage instead of deleting nothing.
            var userPosition = await _userPositionRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

            if (userPosition != null)
            {
                // The links that use this position are joined to the session tenant's units, so
                // only links inside the caller's tenant are selected for deletion.
                var ouUserPositions = _organizationUnitUserPositionRepository.GetAll().Where(x => x.PositionId == userPosition.Id);
                var organizationsUnits = _organizationUnitRepository.GetAll().Where(ou => ou.TenantId == AbpSession.TenantId);
                var ouUserPositionIds = ouUserPositions.Join(organizationsUnits,
                    ouUserPosition => ouUserPosition.OrganizationUnitId,
                    organizationUnit => organizationUnit.Id,
                     (ouUserPosition, organizationUnit) => new
                     {
                         ouUserPosition.Id
                     });

                // The matching link ids are loaded first and then deleted one at a time by id,
                // before the position itself is deleted.
                foreach (var item in await ouUserPositionIds.ToListAsync())
                {
                    await _organizationUnitUserPositionRepository.DeleteAsync(item.Id);
                }

                await _userPositionRepository.DeleteAsync(userPosition.Id);
            }
            else
            {
                throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "DeleteUserPositionErrorMessage"));
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageMembers)]
        public async Task<UserPositionDto> CreateOrUpdateUserPosition(EditUserPositionInput input)
        {
            UserPosition userPosition;

            if (input.Id.HasValue)
            {
                // The position is loaded only if it belongs to the session tenant.
                userPosition = await _userPositionRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == AbpSession.TenantId);

                // Rejects the new name if another position in the same tenant already has it; the
                // Id != input.Id condition lets a position keep its own name.
                if (_userPositionRepository.FirstOrDefault(x => x.Name == input.Name && x.TenantId == AbpSession.TenantId && x.Id != input.Id) != null)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "CreateUserPositionAlreadyExistsErrorMessage"));
                }

                userPosition.Name = input.Name;
                // Only the host (TenantId null) can set UseAsDefaultInNewTenants, and a missing
                // value becomes false; for any tenant, the field is always stored as null.
                userPosition.UseAsDefaultInNewTenants = AbpSession.TenantId == null ? input.UseAsDefaultInNewTenants ?? false : null;
                userPosition = await _userPositionRepository.UpdateAsync(userPosition);
            }
            else
            {
                // A name is required when creating a position; an empty name throws before the
                // duplicate check.
                if (input.Name.IsNullOrEmpty())
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "TheNameIsRquieredErrorMessage"));
                }

                if (_userPositionRepository.FirstOrDefault(x => x.Name == input.Name && x.TenantId == AbpSession.TenantId) != null)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "CreateUserPositionAlreadyExistsErrorMessage"));
                }

                // Unlike the update branch, creation passes the host's value through unchanged, so
                // it can stay null.
                var useAsDefaultInNewTenants = AbpSession.TenantId == null ? input.UseAsDefaultInNewTenants : null;
                userPosition = new UserPosition(AbpSession.TenantId, input.Name, useAsDefaultInNewTenants);
                userPosition = await _userPositionRepository.InsertAsync(userPosition);
            }

            // Saving here means a newly inserted position has its database Id before it is mapped
            // into the returned DTO.
            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<UserPositionDto>(userPosition);
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<ListResultDto<LevelDto>> GetAllLevels()
        {
            // Returns only the levels of the session's tenant, compared explicitly by TenantId.
            var level = await _organizationUnitLevelRepository.GetAllListAsync(x => x.TenantId == AbpSession.TenantId);
            return new ListResultDto<LevelDto>(level.Select(up => ObjectMapper.Map<LevelDto>(up)).ToList());
        }

        public async Task<PagedResultDto<LevelDto>> FindLevels(PagedAndFilteredInputDto input)
        {
            // This is the paged and filtered form of GetAllLevels, sorted by Name and counted
            // before paging.
            var query =  _organizationUnitLevelRepository.GetAll().Where(x => x.TenantId == AbpSession.TenantId).WhereIf(!input.Filter.IsNullOrWhiteSpace(), u => u.Name.Contains(input.Filter));

            var levelCount = await query.CountAsync();
            var levels = await query
                .OrderBy(u => u.Name)
                .PageBy(input)
                .ToListAsync();

            return new PagedResultDto<LevelDto>(
                levelCount,
                levels.Select(u => ObjectMapper.Map<LevelDto>(u)).ToList()
            );
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task DeleteLevel(EntityDto<long> input)
        {
            // A missing level and a level that is not erasable each throw their own localized
            // message.
            var level = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == input.Id);

            if (level != null)
            {
                if (level.Erasable)
                {
                    // Every details row in the tenant that uses this level has its LevelId cleared
                    // before the level is deleted, so no unit keeps pointing at it.
                    var ouDetails = await _organizationUnitDetailsRepository.GetAllListAsync(x => x.LevelId == level.Id && x.TenantId == AbpSession.TenantId);

                    foreach (var item in ouDetails)
                    {
                        item.LevelId = null;
                        await _organizationUnitDetailsRepository.UpdateAsync(item);
                    }

                    await _organizationUnitLevelRepository.DeleteAsync(level.Id);
                }
                else
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "DeleteLevelEraseableFalseErrorMessage"));
                }
            }
            else
            {
                throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "DeleteLevelErrorMessage"));
            }
        }

        [AbpAuthorize(AppPermissions.Pages_Administration_OrganizationUnits_ManageOrganizationTree)]
        public async Task<LevelDto> CreateOrUpdateLevel(EditLevelInput input)
        {
            Level level;

            if (input.Id.HasValue)
            {
                // Updates are limited to a level in the session tenant, and the name must be
                // unique among the tenant's other levels.
                level = await _organizationUnitLevelRepository.FirstOrDefaultAsync(x => x.Id == input.Id && x.TenantId == AbpSession.TenantId);

                if (_organizationUnitLevelRepository.FirstOrDefault(x => x.Name == input.Name && x.TenantId == AbpSession.TenantId && x.Id != input.Id) != null)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "CreateLevelAlreadyExistsErrorMessage"));
                }

                level.Name = input.Name;
                level.Description = input.Description;
                // As with positions, only the host stores a UseAsDefaultInNewTenants value, which
                // defaults to false; tenants always get null.
                level.UseAsDefaultInNewTenants = AbpSession.TenantId == null ? input.UseAsDefaultInNewTenants ?? false : null;
                // Erasable can only change while it is still true, so once false it stays false.
                // For example, true with input false becomes false, and a later input of true is
                // ignored.
                if(input.Erasable != null && level.Erasable == true)
                    level.Erasable = (bool)input.Erasable;
                level = await _organizationUnitLevelRepository.UpdateAsync(level);
            }
            else
            {
                if (input.Name.IsNullOrEmpty())
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "TheNameIsRquieredErrorMessage"));
                }

                if (_organizationUnitLevelRepository.FirstOrDefault(x => x.Name == input.Name && x.TenantId == AbpSession.TenantId) != null)
                {
                    throw new UserFriendlyException(LocalizationManager.GetString(ComplianceConsts.LocalizationSourceName, "CreateLevelAlreadyExistsErrorMessage"));
                }

                var useAsDefaultInNewTenants = AbpSession.TenantId == null ? input.UseAsDefaultInNewTenants : null;
                // A new level is not erasable unless the input explicitly says it is.
                var erasable = false;
                if(input.Erasable != null)
                    erasable = (bool)input.Erasable;
                level = new Level(AbpSession.TenantId, input.Name, erasable, useAsDefaultInNewTenants) { Description = input.Description };
                level = await _organizationUnitLevelRepository.InsertAsync(level);
            }

            // Saving assigns the Id of a newly inserted level before the DTO is built.
            await CurrentUnitOfWork.SaveChangesAsync();
            return ObjectMapper.Map<LevelDto>(level);
        }

        public async Task<ListResultDto<OrganizationUnitDto>> GetEmpresas()
        {
            List<OrganizationUnit> organizationUnits = await _organizationUnitRepository.GetAllListAsync();

            return null;
        }

        public async Task<ListResultDto<OrganizationUnitWithLevelDto>> GetAllOrganizationUnitsWithLevel()
        {
            // Left-joins each unit to its details row, so units without one are still listed, with
            // a null Level.
            var query =  from ou in _organizationUnitRepository.GetAll()
                join ou_rel in _organizationUnitDetailsRepository.GetAll() on ou.Id equals ou_rel.OrganizationUnitId into relationsGrouping
                from relation in relationsGrouping.DefaultIfEmpty()
                select new OrganizationUnitWithLevelDto
                {
                    Id = ou.Id,
                    Code = ou.Code,
                    Level = relation.LevelId,
                    ParentId = ou.ParentId,
                    DisplayName = ou.DisplayName
                };

            return new ListResultDto<OrganizationUnitWithLevelDto>(await query.ToListAsync());
        }

        /// <summary>
        /// Maps every unit as it is, without the member and role counts that GetOrganizationUnits
        /// adds.
        /// </summary>
        public async Task<List<OrganizationUnitDto>> GetAll()
        {
            var organizationUnits = await _organizationUnitRepository.GetAllListAsync();
            return ObjectMapper.Map<List<OrganizationUnitDto>>(organizationUnits);
        }

        private OrganizationUnitDto FillInCountOf(OrganizationUnit ou)
        {
            return ObjectMapper.Map<OrganizationUnitDto>(ou);
        }
    }
}
