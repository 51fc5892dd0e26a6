/*
 * Base class for the module's application services; its constructor points localization lookups at
 * the "Compliance" source.
 */
using Abp.Application.Services;

namespace Peltafen.Compliance.GddModule
{
    public abstract class GddAppServiceBase : ApplicationService
    {
        protected GddAppServiceBase()
        {
            LocalizationSourceName = "Compliance";
        }
    }
}
