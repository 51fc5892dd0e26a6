/*
 * Base for the web controllers; it makes L(...) read from the application's localization source.
 */
using Abp.AspNetCore.Mvc.Controllers;

namespace Peltafen.Compliance.Web.Controllers
{
    public abstract class ComplianceControllerBase : AbpController
    {
        protected ComplianceControllerBase()
        {
            LocalizationSourceName = ComplianceConsts.LocalizationSourceName;
        }
    }
}
