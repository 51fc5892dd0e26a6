/*
 * Wires the RO application layer into ABP. PreInitialize registers the DTO mappings, the
 * permission, feature and setting providers, and an "RO" localization source read from XML
 * embedded in this assembly. Initialize then registers this assembly's types with the IoC
 * container by convention. DependsOn makes the shared and core RO modules load before this one.
 */
using Abp.AutoMapper;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using System.Reflection;
using Peltafen.Compliance.Ro;

namespace Peltafen.Compliance.RoModule
{
    [DependsOn(typeof(RoApplicationSharedModule), typeof(RoCoreModule))]
    public class RoApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Modules.AbpAutoMapper().Configurators.Add(RoDtoMapper.CreateMappings);

            Configuration.Authorization.Providers.Add<RoAuthorizationProvider>();

            // The name "RO" must match the source name used by RoApplicationServiceBase and the L
            // helper in RoAuthorizationProvider, or their text lookups will not find these
            // dictionaries.
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    "RO",
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        Assembly.GetExecutingAssembly(),
                        "Peltafen.Compliance.RoModule.Localization"
                    )
                )
            );
            Configuration.Features.Providers.Add<RoFeatureProvider>();
            
            Configuration.Settings.Providers.Add<RoSettingProvider>();
        }

        public override void Initialize()
        {
            // Picks up application services and providers defined in this assembly without listing
            // each one.
            IocManager.RegisterAssemblyByConvention(typeof(RoApplicationModule).GetAssembly());
        }
    }
}
