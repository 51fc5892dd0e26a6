using Abp.AspNetCore.Configuration;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Domain.Uow;
using Abp.Hangfire;
using Abp.Hangfire.Configuration;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Abp.Timing;
using Microsoft.Extensions.Configuration;
using Peltafen.Compliance.ChoModule;
using Peltafen.Compliance.EntityFrameworkCore.Seed;
using Peltafen.Compliance.GddApplication.GddShared;
using Peltafen.Compliance.GddModule;
using Peltafen.Compliance.LdiModule;
using Peltafen.Compliance.Pyc.Application;
using Peltafen.Compliance.Pyc.Application.Shared;
using Peltafen.Compliance.RoModule;
using Peltafen.Compliance.SosModule;

namespace Peltafen.Compliance.Web.Startup
{
    /// <summary>
    /// The program's start: the web layer, the database and every application module.
    /// </summary>
    [DependsOn(
        typeof(ComplianceWebCoreModule),
        typeof(AbpHangfireAspNetCoreModule),
        typeof(ComplianceApplicationSharedModule),
        typeof(ComplianceApplicationModule),
        typeof(ChoApplicationSharedModule),
        typeof(ChoApplicationModule),
        typeof(SosApplicationSharedModule),
        typeof(SosApplicationModule),
        typeof(RoApplicationSharedModule),
        typeof(RoApplicationModule),
        typeof(LdiApplicationSharedModule),
        typeof(LdiApplicationModule),
        typeof(GddApplicationSharedModule),
        typeof(GddApplicationModule),
        typeof(PycApplicationSharedModule),
        typeof(PycApplicationModule))]
    public class ComplianceWebHostModule : AbpModule
    {
        private readonly IConfiguration _appConfiguration;

        public ComplianceWebHostModule(IConfiguration appConfiguration)
        {
            _appConfiguration = appConfiguration;
        }

        public override void PreInitialize()
        {
            // Times are kept in UTC (the "...OnUtc" columns, TimezoneHelper.ConvertFromUtc(Clock.Now)).
            Clock.Provider = ClockProviders.Utc;

            Configuration.BackgroundJobs.UseHangfire();

            // Each application module's services are served at /api/services/app/<Service>/<Method>.
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(ComplianceApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(SosApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(RoApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(ChoApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(LdiApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(GddApplicationModule).GetAssembly());
            Configuration.Modules.AbpAspNetCore().CreateControllersForAppServices(typeof(PycApplicationModule).GetAssembly());
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceWebHostModule).GetAssembly());

            // Before any module's PostInitialize adds its workers, whose first pass reads the database;
            // the kernel registers its filter executer only at its own PostInitialize.
            IocManager.RegisterIfNot<IUnitOfWorkFilterExecuter, NullUnitOfWorkFilterExecuter>();
            SeedHelper.SeedHostDb(IocManager, _appConfiguration["Seed:HostAdminPassword"], _appConfiguration["Seed:TenantAdminPassword"]);
        }

        public override void PostInitialize()
        {
            // Settings whose defaults come from appsettings.json ("SettingDefaults", keyed by the
            // setting's name): ABP's mail settings point at the SMTP server on 127.0.0.1.
            var settingDefinitions = IocManager.Resolve<ISettingDefinitionManager>();
            foreach (var setting in _appConfiguration.GetSection("SettingDefaults").GetChildren())
            {
                settingDefinitions.GetSettingDefinition(setting.Key).DefaultValue = setting.Value;
            }
        }
    }
}
