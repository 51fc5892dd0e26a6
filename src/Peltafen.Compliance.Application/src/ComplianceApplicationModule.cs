/*
 * Plugs the application layer into the ABP module system. Before initialization it adds the
 * authorization, feature and setting providers and the DTO mappings for AutoMapper. During
 * initialization it registers this assembly by convention, plus explicit services and the
 * maintenance worker. After initialization it starts the background workers. The maintenance
 * worker is a generic type closed over the configured Tenant and User entity types. Because it is
 * registered in Initialize and only resolved in PostInitialize, that order must hold.
 */
using Abp.AutoMapper;
using System;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Commons;
using Peltafen.Compliance.Maintenance;
using Peltafen.Compliance.MultiTenancy;
using Microsoft.Extensions.Configuration;
using Abp.Dependency;
using Abp.Threading.BackgroundWorkers;
using Microsoft.EntityFrameworkCore;
using Peltafen.Compliance.Data;
using Peltafen.Compliance.Data.Segments;
using Peltafen.Compliance.Parameterization;

namespace Peltafen.Compliance
{
    [DependsOn(
        typeof(ComplianceApplicationSharedModule),
        typeof(ComplianceCoreModule)
        )]
    public class ComplianceApplicationModule : AbpModule
    {
        public override void PreInitialize()
        {
            Configuration.Authorization.Providers.Add<AppAuthorizationProvider>();
            Configuration.Features.Providers.Add<ComplianceFeatureProvider>();
            Configuration.Settings.Providers.Add<global::Peltafen.Compliance.Configuration.ComplianceSettingProvider>();

            Configuration.Modules.AbpAutoMapper().Configurators.Add(CustomDtoMapper.CreateMappings);
        }

        public override void Initialize()
        {
            var thisAssembly = typeof(ComplianceApplicationModule).GetAssembly();

            IocManager.RegisterAssemblyByConvention(thisAssembly);
            // Both tenant initializers are registered under the same ITenantInitializer service
            // type, each as transient.
            IocManager.Register<ITenantInitializer, CommonsTenantInitializer>(Abp.Dependency.DependencyLifeStyle.Transient);
            IocManager.Register<ITenantInitializer, Workflows.WorkflowTenantInitializer>(Abp.Dependency.DependencyLifeStyle.Transient);
            IocManager.Register<IHostDataSyncronizationService, ParametrizationGeoSyncronizationService>(Abp.Dependency.DependencyLifeStyle.Transient);
            IocManager.Register<ISegmentService, SegmentService>(Abp.Dependency.DependencyLifeStyle.Transient);

            RegisterComplianceApplicationMaintenanceWorker();
        }

        public override void PostInitialize()
        {
            // With background job execution disabled, neither the maintenance worker nor the
            // documents job is added.
            if(Configuration.BackgroundJobs.IsJobExecutionEnabled)
            {
                using (var d = IocManager.ResolveAsDisposable<Abp.Zero.Configuration.IAbpZeroEntityTypes>())
                {
                    // Closes the generic worker over the same entity types as
                    // RegisterComplianceApplicationMaintenanceWorker, so this type matches the
                    // singleton registered there.
                    var entityType = typeof(ComplianceMaintenanceWorker<,>).MakeGenericType(d.Object.Tenant, d.Object.User);
                    var wrk = IocManager.Resolve(entityType) as IBackgroundWorker;
                    IocManager.Resolve<IBackgroundWorkerManager>().Add(wrk);
                }

                // Expires the published documents whose effective date has passed, once a day.
                IocManager.Resolve<IBackgroundWorkerManager>().Add(IocManager.Resolve<Documents.DocumentsJob>());
            }
        }

        private void RegisterComplianceApplicationMaintenanceWorker()
        {
            // The entity-types service is resolved as disposable so the container releases it when
            // the using block ends.
            using (var d = IocManager.ResolveAsDisposable<Abp.Zero.Configuration.IAbpZeroEntityTypes>())
            {
                var implementingType = typeof(ComplianceMaintenanceWorker<,>).MakeGenericType(d.Object.Tenant, d.Object.User);
                IocManager.Register(implementingType, Abp.Dependency.DependencyLifeStyle.Singleton);
            }
        }
    }
}
