/*
 * Wires the Cho application layer into ABP. Before initialization it registers the "Cho"
 * localization source from XML files embedded in this assembly, and adds the feature,
 * authorization and setting providers and the DTO mappings. It then registers this assembly's
 * classes in the container by convention.
 */
using System.Reflection;
using Abp.AutoMapper;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;

namespace Peltafen.Compliance.ChoModule
{
    /// <summary>
    /// ABP starts the shared and core Cho modules before this one.
    /// </summary>
    [DependsOn(
        typeof(ChoApplicationSharedModule),
        typeof(ChoCoreModule)
        )]
    public class ChoApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource("Cho",
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        Assembly.GetExecutingAssembly(),
                        "Peltafen.Compliance.ChoModule.Localization.Resources")));

            Configuration.Features.Providers.Add<ChoFeaturesProvider>();
            Configuration.Authorization.Providers.Add<ChoAuthorizationProvider>();
            Configuration.Settings.Providers.Add<ChoSettingProvider>();
            Configuration.Modules.AbpAutoMapper().Configurators.Add(ChoDtoManager.CreateMappings);
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ChoApplicationModule).GetAssembly());
        }
    }
}
