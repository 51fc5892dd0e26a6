// Stand-in for the Abp.ZeroCore package (not served here): Configuration.Modules.Zero().
using Abp.Configuration.Startup;

namespace Abp.Zero.Configuration
{
    public static class ModuleZeroConfigurationExtensions
    {
        public static IAbpZeroConfig Zero(this IModuleConfigurations moduleConfigurations)
        {
            return moduleConfigurations.AbpConfiguration.Get<IAbpZeroConfig>();
        }
    }
}
