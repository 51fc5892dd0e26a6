/*
 * Plugs the GDD application layer into ABP startup: mapping and authorization setup is added
 * during pre-initialization, then this assembly's conventional classes are registered for
 * dependency injection.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.GddModule;
using Peltafen.Compliance.GddApplication.GddShared;
using Peltafen.Compliance.GddModule.GddApp;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// ABP initializes these two modules before this one.
    /// </summary>
    [DependsOn(typeof(GddApplicationSharedModule), typeof(ComplianceCoreModule))]
    public class GddApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Modules.AbpAutoMapper().Configurators.Add(GddDtoMapper.CreateMappings);

            Configuration.Authorization.Providers.Add<GddAuthorizationProvider>();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(GddApplicationModule).GetAssembly());
        }
    }
}
