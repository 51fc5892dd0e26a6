/*
 * Declares the calls a client makes on a tenant's organization tree. Unit listing and unit edits
 * answer with OrganizationUnitDto; membership changes take user or role ids together with a unit
 * id; the finders take paged filter input and answer with name/value pairs; positions and levels
 * each get a list, a find, a delete and a create-or-update call; a unit's details are read and
 * written as their own record keyed by unit id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Organizations.Dto;

namespace Peltafen.Compliance.Organizations
{
    /// <summary>
    /// The organization tree of a tenant: units, their members and roles, the members' positions,
    /// the levels and the units' details.
    /// </summary>
    public interface IOrganizationUnitAppService : IApplicationService
    {
        Task<ListResultDto<OrganizationUnitDto>> GetOrganizationUnits();

        Task<PagedResultDto<OrganizationUnitUserListDto>> GetOrganizationUnitUsers(GetOrganizationUnitUsersInput input);

        Task<PagedResultDto<OrganizationUnitRoleListDto>> GetOrganizationUnitRoles(GetOrganizationUnitRolesInput input);

        Task<OrganizationUnitDto> CreateOrganizationUnit(CreateOrganizationUnitInput input);

        Task<OrganizationUnitDto> UpdateOrganizationUnit(UpdateOrganizationUnitInput input);

        Task<OrganizationUnitDto> MoveOrganizationUnit(MoveOrganizationUnitInput input);

        /// <summary>
        /// Takes only the unit id, wrapped in EntityDto&lt;long&gt;.
        /// </summary>
        Task DeleteOrganizationUnit(EntityDto<long> input);

        Task RemoveUserFromOrganizationUnit(UserToOrganizationUnitInput input);

        Task RemoveRoleFromOrganizationUnit(RoleToOrganizationUnitInput input);

        Task AddUsersToOrganizationUnit(UsersToOrganizationUnitInput input);

        Task AddRolesToOrganizationUnit(RolesToOrganizationUnitInput input);

        Task<PagedResultDto<NameValueDto>> FindUsers(FindOrganizationUnitUsersInput input);

        Task<PagedResultDto<NameValueDto>> FindRoles(FindOrganizationUnitRolesInput input);

        Task<OrganizationUnitDetailsDto> GetOrganizationUnitDetails(GetOrganizationUnitDetailsInput input);

        /// <summary>
        /// Answers with the same details type GetOrganizationUnitDetails returns.
        /// </summary>
        Task<OrganizationUnitDetailsDto> UpdateOrganizationUnitDetails(EditOrganizationUnitDetailsInput input);

        /// <summary>
        /// Reuses the user-finding input, so it is paged and filtered the same way as FindUsers.
        /// </summary>
        Task<PagedResultDto<NameValueDto>> FindLeaders(FindOrganizationUnitUsersInput input);

        Task<ListResultDto<UserPositionDto>> GetAllUserPositions();

        Task<PagedResultDto<UserPositionDto>> FindUserPositions(PagedAndFilteredInputDto input);

        Task DeleteUserPosition(EntityDto<long> input);

        /// <summary>
        /// One call covers create and update; the input's Id is nullable.
        /// </summary>
        Task<UserPositionDto> CreateOrUpdateUserPosition(EditUserPositionInput input);

        Task<ListResultDto<LevelDto>> GetAllLevels();

        Task<PagedResultDto<LevelDto>> FindLevels(PagedAndFilteredInputDto input);

        Task DeleteLevel(EntityDto<long> input);

        /// <summary>
        /// Same create-or-update shape as the position call above.
        /// </summary>
        Task<LevelDto> CreateOrUpdateLevel(EditLevelInput input);

        /// <summary>
        /// Answers with plain OrganizationUnitDto rows, the type GetOrganizationUnits uses.
        /// </summary>
        Task<ListResultDto<OrganizationUnitDto>> GetEmpresas();

        /// <summary>
        /// Rows carry the unit's level id and no member or role counts.
        /// </summary>
        Task<ListResultDto<OrganizationUnitWithLevelDto>> GetAllOrganizationUnitsWithLevel();

        /// <summary>
        /// A bare list, not wrapped in ListResultDto as GetOrganizationUnits is.
        /// </summary>
        Task<List<OrganizationUnitDto>> GetAll();
    }
}
