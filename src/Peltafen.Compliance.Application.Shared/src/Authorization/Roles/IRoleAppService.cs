/*
 * Declares role management: listing roles, loading one for editing, saving, and deleting.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Roles.Dto;

namespace Peltafen.Compliance.Authorization.Roles
{
    public interface IRoleAppService : IApplicationService
    {
        Task<ListResultDto<RoleListDto>> GetRoles(GetRolesInput input);

        /// <summary>
        /// The id is nullable, so this call can be made without an id.
        /// </summary>
        Task<GetRoleForEditOutput> GetRoleForEdit(NullableIdDto input);

        /// <summary>
        /// Create and update share one call and one input type.
        /// </summary>
        Task CreateOrUpdateRole(CreateOrUpdateRoleInput input);

        Task DeleteRole(EntityDto input);
    }
}
