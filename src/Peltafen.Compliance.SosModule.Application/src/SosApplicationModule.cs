/*
 * Wires the Sos application layer into ABP's module lifecycle. PreInitialize only adds
 * configuration: the AutoMapper mappings, the authorization, feature and setting providers, and an
 * XML localization source named "Sos". Initialize registers the assembly's components by
 * convention and two explicit transient services. It also registers the incumplimiento auditing
 * worker as a singleton, closed over the configured tenant and user entity types. PostInitialize
 * resolves that same closed type and hands it to the background worker manager, so the
 * registration in Initialize must happen first.
 */
using Abp.AutoMapper;
using Abp.Configuration.Startup;
using Abp.Dependency;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Threading.BackgroundWorkers;
using Abp.Zero.Configuration;
using System;
using System.Net;
using System.Net.Http;
using Peltafen.Compliance.MultiTenancy;
using Peltafen.Compliance.People;
using Peltafen.Compliance.SosModule.Alerts;
using Peltafen.Compliance.SosModule.Alyc;
using Peltafen.Compliance.SosModule.Cva;
using Peltafen.Compliance.SosModule.Sgr;
using Peltafen.Compliance.SosModule.Universal;

namespace Peltafen.Compliance.SosModule
{
    [DependsOn(typeof(SosApplicationSharedModule), typeof(SosCoreModule))]
    public class SosApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Modules.AbpAutoMapper().Configurators.Add(SosDtoMapper.CreateMappings);

            Configuration.Authorization.Providers.Add<SosAuthorizationProvider>();

            // The name "Sos" must match the LocalizationSourceName the module's services set. The
            // dictionaries are read from XML files embedded in this assembly under the given
            // namespace prefix.
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    "Sos",
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        typeof(SosApplicationModule).GetAssembly(),
                        "Peltafen.Compliance.SosModule.Localization"
                    )
                )
            );

            Configuration.Features.Providers.Add<SosFeatureProvider>();
            Configuration.Settings.Providers.Add<SosSettingProvider>();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(SosApplicationModule).GetAssembly());
            IocManager.Register<ITenantInitializer, SosTenantInitializer>(DependencyLifeStyle.Transient);
            IocManager.Register<IPersonInformationService, Peltafen.Compliance.SosModule.PersonInformationServices.AcumulatorsPersonInformationService>(DependencyLifeStyle.Transient);

            RegisterAuditoriaIncumplimientoWorker();
        }

        public override void PostInitialize()
        {
            // When job execution is disabled, the worker stays registered in IoC but is never
            // added to the manager, so it never runs.
            if (Configuration.BackgroundJobs.IsJobExecutionEnabled)
            {
                using (var abpZeroEntityTypes = IocManager.ResolveAsDisposable<IAbpZeroEntityTypes>())
                {
                    // This must build exactly the closed generic type that
                    // RegisterAuditoriaIncumplimientoWorker registered, or Resolve finds no
                    // registration for it.
                    var genericType = typeof(AuditoriaIncumplimientoWorker<,>).MakeGenericType(abpZeroEntityTypes.Object.Tenant, abpZeroEntityTypes.Object.User);

                    IocManager.Resolve<IBackgroundWorkerManager>().Add(IocManager.Resolve(genericType) as IBackgroundWorker);
                }
            }
        }

        private void RegisterAuditoriaIncumplimientoWorker()
        {
            // The entity-types service is resolved as disposable so it is released once the
            // generic type has been built.
            using (var abpZeroEntityTypes = IocManager.ResolveAsDisposable<IAbpZeroEntityTypes>())
            {
                var genericType = typeof(AuditoriaIncumplimientoWorker<,>).MakeGenericType(abpZeroEntityTypes.Object.Tenant, abpZeroEntityTypes.Object.User);

                IocManager.Register(genericType, DependencyLifeStyle.Singleton);
            }
        }
    }
}
