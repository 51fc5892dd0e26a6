/*
 * Declares user management: a paged list and a select list, lookup by ids, an Excel export and an
 * example file, loading and saving users and their permissions, deleting and unlocking.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Authorization.Users
{
    public interface IUserAppService : IApplicationService
    {
        Task<PagedResultDto<UserListDto>> GetUsers(GetUsersInput input);

        /// <summary>
        /// Returns a plain array, not a paged result, unlike GetUsers.
        /// </summary>
        Task<UserListDto[]> GetUsersForSelect();

        Task<ListResultDto<UserNameDto>> GetUsersWithIds(GetUsersWithIdInput input);

        Task<FileDto> GetUsersToExcel(GetUsersToExcelInput input);

        /// <summary>
        /// ExportExample is synchronous and takes no input, while GetUsersToExcel is asynchronous;
        /// both return a FileDto.
        /// </summary>
        FileDto ExportExample();

        /// <summary>
        /// The id is a nullable long, so this call can be made without an id.
        /// </summary>
        Task<GetUserForEditOutput> GetUserForEdit(NullableIdDto<long> input);

        Task<GetUserPermissionsForEditOutput> GetUserPermissionsForEdit(EntityDto<long> input);

        /// <summary>
        /// Resetting user-specific permissions needs only the user id.
        /// </summary>
        Task ResetUserSpecificPermissions(EntityDto<long> input);

        Task UpdateUserPermissions(UpdateUserPermissionsInput input);

        Task CreateOrUpdateUser(CreateOrUpdateUserInput input);

        Task DeleteUser(EntityDto<long> input);

        Task UnlockUser(EntityDto<long> input);
    }
}
