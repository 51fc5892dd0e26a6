/*
 * Declares a service that returns all permissions as one flat list of FlatPermissionWithLevelDto
 * items.
 */
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Permissions.Dto;

namespace Peltafen.Compliance.Authorization.Permissions
{
    public interface IPermissionAppService : IApplicationService
    {
        /// <summary>
        /// Unlike most calls in these services, this one is synchronous.
        /// </summary>
        ListResultDto<FlatPermissionWithLevelDto> GetAllPermissions();
    }
}
