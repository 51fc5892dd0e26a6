/*
 * Base class for the module's application services. It selects the "Sos" localization source and
 * receives the tenant manager and background job manager through property injection.
 */
using Abp.Application.Services;
using Abp.BackgroundJobs;
using Abp.UI;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.SosModule
{
    public abstract class SosApplicationServiceBase : ApplicationService
    {
        public TenantManager TenantManager { get; set; }

        public IBackgroundJobManager BackgroundJobManager { get; set; }

        public SosApplicationServiceBase()
        {
            LocalizationSourceName = "Sos";
        }

        /// <summary>
        /// Returns the session's tenant id, and throws a user-facing error when the session has
        /// none, such as for a host user.
        /// </summary>
        protected int GetCurrentTenantOrCrash()
        {
            if (AbpSession.TenantId.HasValue)
            {
                return AbpSession.TenantId.Value;
            }

            throw new UserFriendlyException("No current tenant!");
        }
    }
}
