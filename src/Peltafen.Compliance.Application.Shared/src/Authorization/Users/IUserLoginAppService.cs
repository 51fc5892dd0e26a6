/*
 * Declares a service that returns a paged list of user login attempts for a query input.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Abp.Application.Services.Dto;
using Peltafen.Compliance.Authorization.Users.Dto;

namespace Peltafen.Compliance.Authorization.Users
{
    public interface IUserLoginAppService : IApplicationService
    {
        /// <summary>
        /// The input type implements IGetLoginAttemptsInput, giving a filter and sorting.
        /// </summary>
        Task<PagedResultDto<UserLoginAttemptDto>> GetUserLoginAttempts(GetLoginAttemptsInput input);
    }
}
