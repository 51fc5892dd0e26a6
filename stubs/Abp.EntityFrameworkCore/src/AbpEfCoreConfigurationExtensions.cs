// Stand-in for the Abp.EntityFrameworkCore package (not served here): Configuration.Modules.AbpEfCore().
using Abp.Configuration.Startup;
using Abp.EntityFrameworkCore.Configuration;

namespace Abp.EntityFrameworkCore
{
    public static class AbpEfCoreConfigurationExtensions
    {
        public static IAbpEfCoreConfiguration AbpEfCore(this IModuleConfigurations configurations)
        {
            return configurations.AbpConfiguration.Get<IAbpEfCoreConfiguration>();
        }
    }
}
