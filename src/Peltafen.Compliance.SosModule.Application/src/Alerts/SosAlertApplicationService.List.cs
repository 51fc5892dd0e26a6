using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.UI;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertApplicationService
    {
        /// <summary>
        /// The users whose alerts the current user may list: null (no restriction) for a user
        /// granted the alerts' management, else the current user alone.
        /// </summary>
        private async Task<List<long>> GetCustomerIdsForUserIfApplicableAsync()
        {
            if (await PermissionChecker.IsGrantedAsync("Sos.Tenant.Management"))
            {
                return null;
            }

            return new List<long> { GetCurrentUserIdOrCrash() };
        }

        /// <summary>
        /// The signed-in user's id; a user-facing error when the session has none.
        /// </summary>
        private long GetCurrentUserIdOrCrash()
        {
            if (AbpSession.UserId.HasValue)
            {
                return AbpSession.UserId.Value;
            }

            throw new UserFriendlyException("No current user!");
        }
    }
}
