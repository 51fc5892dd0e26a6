/*
 * Wires the Ldi module into the ABP module system. Before initialization it registers the "Ldi"
 * localization source from XML files embedded in this assembly, together with the module's
 * feature, permission and setting providers and its AutoMapper mappings. During initialization it
 * registers this assembly's classes by convention, then the tenant initializer and two host data
 * synchronization services as transient. After initialization it schedules a seed step that runs
 * once the host application has started.
 */
using Abp.AutoMapper;
using Abp.Dependency;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Localization.Dictionaries;
using Abp.Localization.Dictionaries.Xml;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Peltafen.Compliance.MultiTenancy;

namespace Peltafen.Compliance.LdiModule
{
    [DependsOn(typeof(LdiApplicationSharedModule), typeof(LdiCoreModule))]
    public class LdiApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            // "Ldi" is the source name read by the repositories' L helpers and by
            // LdiApplicationServiceBase through LocalizationSourceName.
            Configuration.Localization.Sources.Add(
                new DictionaryBasedLocalizationSource(
                    "Ldi",
                    new XmlEmbeddedFileLocalizationDictionaryProvider(
                        Assembly.GetExecutingAssembly(),
                        "Peltafen.Compliance.LdiModule.Localization.Resources"
                    )
                )
            );

            Configuration.Features.Providers.Add<LdiFeaturesProvider>();
            Configuration.Authorization.Providers.Add<LdiAuthorizationProvider>();
            Configuration.Settings.Providers.Add<LdiSettingsProvider>();
            Configuration.Modules.AbpAutoMapper().Configurators.Add(LdiDtoMapper.CreateMappings);
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(LdiApplicationModule).GetAssembly());
            IocManager.Register<ITenantInitializer, LdiTenantInitializer>(DependencyLifeStyle.Transient);
            // Two implementations are registered under the same IHostDataSyncronizationService
            // interface.
            IocManager.Register<IHostDataSyncronizationService, LdiSourcesSyncronizationService>(DependencyLifeStyle.Transient);
            IocManager.Register<IHostDataSyncronizationService, LdiBulletinsSyncronizationService>(DependencyLifeStyle.Transient);
        }

        public override void PostInitialize()
        {
            // The host creates the schema after every module's PostInitialize, so the seed runs
            // once the application has started, in a unit of work of its own.
            IocManager.Resolve<IHostApplicationLifetime>().ApplicationStarted.Register(() =>
            {
                // The explicit unit of work gives the seed its own transaction; Complete commits
                // it, and leaving the block without Complete would not commit the insert.
                using (var uow = IocManager.Resolve<IUnitOfWorkManager>().Begin())
                {
                    EnsureOwnSourceTipificationExists();
                    uow.Complete();
                }
            });
        }

        [UnitOfWork]
        private static void EnsureOwnSourceTipificationExists()
        {
            var repos = Abp.Dependency.IocManager.Instance.Resolve<IRepository<HostSourceKind>>();

            try
            {
                // Inserts the OWN source kind only when no row with that code is found, so later
                // starts do not add another when it already exists.
                if (repos.FirstOrDefault(x => x.Code == "OWN") == null)
                {
                    repos.Insert(new HostSourceKind { Code = "OWN", Legend = "Propia" });
                }
            }
            finally
            {
                // The repository was resolved from the static container, so it is released in
                // finally even when the lookup or insert throws.
                Abp.Dependency.IocManager.Instance.Release(repos);
            }
        }
    }
}
