/*
 * Session contract that reads the current login information and refreshes the user's sign-in
 * token; neither call takes input.
 */
using System.Threading.Tasks;
using Abp.Application.Services;
using Peltafen.Compliance.Sessions.Dto;

namespace Peltafen.Compliance.Sessions
{
    public interface ISessionAppService : IApplicationService
    {
        Task<GetCurrentLoginInformationsOutput> GetCurrentLoginInformations();
        Task<UpdateUserSignInTokenOutput> UpdateUserSignInToken();
    }
}
