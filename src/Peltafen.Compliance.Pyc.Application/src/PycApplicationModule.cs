/*
 * Wires the Pyc application layer into the ABP module system. PreInitialize registers the DTO
 * mappings and the authorization and feature providers, then Initialize registers this assembly's
 * types with dependency injection.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.Pyc.Application.Shared;
using Peltafen.Compliance.Pyc.Core;

namespace Peltafen.Compliance.Pyc.Application
{
    /// <summary>
    /// ABP initializes these modules before this one.
    /// </summary>
    [DependsOn(typeof(PycApplicationSharedModule), typeof(PycCoreModule), typeof(ComplianceCoreModule))]
    public class PycApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Modules.AbpAutoMapper().Configurators.Add(PycDtoMapper.CreateMappings);

            Configuration.Authorization.Providers.Add<PycAuthorizationProvider>();
            Configuration.Features.Providers.Add<PycFeatureProvider>();
        }
        public override void Initialize()
        {
            // Registers types by convention, so it runs after all configuration is done.
            IocManager.RegisterAssemblyByConvention(typeof(PycApplicationModule).GetAssembly());
        }
    }
}
