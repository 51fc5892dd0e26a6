/*
 * Base class for RO application services: it points localization at the "RO" source and offers a
 * helper that returns the session's tenant id or throws a UserFriendlyException when there is
 * none.
 */
using Abp.Application.Services;
using Abp.UI;

namespace Peltafen.Compliance.RoModule
{
    public abstract class RoApplicationServiceBase : ApplicationService
    {
        public RoApplicationServiceBase()
        {
            LocalizationSourceName = "RO";
        }

        protected int GetCurrentTenantOrCrash()
        {
            if (!AbpSession.TenantId.HasValue)
            {
                throw new UserFriendlyException("No current tenant!");
            }

            return AbpSession.TenantId.Value;
        }
    }
}
