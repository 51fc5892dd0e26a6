/*
 * Declares user linking: linking to a user, paged and recent lists of linked users, and unlinking.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.Authorization.Users
{
    public interface IUserLinkAppService : IApplicationService
    {
        Task LinkToUser(LinkToUserInput linkToUserInput);

        Task<PagedResultDto<LinkedUserDto>> GetLinkedUsers(GetLinkedUsersInput input);

        /// <summary>
        /// Takes no input, unlike the paged GetLinkedUsers.
        /// </summary>
        Task<ListResultDto<LinkedUserDto>> GetRecentlyUsedLinkedUsers();

        Task UnlinkUser(UnlinkUserInput input);
    }
}
