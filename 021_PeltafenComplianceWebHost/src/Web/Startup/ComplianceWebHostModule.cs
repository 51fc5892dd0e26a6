using Abp.Hangfire;
using Abp.Hangfire.Configuration;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.Extensions.Configuration;
using Peltafen.Compliance.ChoModule;
using Peltafen.Compliance.EntityFrameworkCore.Seed;
using Peltafen.Compliance.GddApplication.GddShared;
using Peltafen.Compliance.LdiModule;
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
        typeof(ChoApplicationSharedModule),
        typeof(SosApplicationSharedModule),
        typeof(RoApplicationSharedModule),
        typeof(LdiApplicationSharedModule),
        typeof(GddApplicationSharedModule),
        typeof(PycApplicationSharedModule))]
    public class ComplianceWebHostModule : AbpModule
    {
        private readonly IConfiguration _appConfiguration;

        public ComplianceWebHostModule(IConfiguration appConfiguration)
        {
            _appConfiguration = appConfiguration;
        }

        public override void PreInitialize()
        {
            Configuration.BackgroundJobs.UseHangfire();
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceWebHostModule).GetAssembly());
        }

        public override void PostInitialize()
        {
            SeedHelper.SeedHostDb(IocManager, _appConfiguration["Seed:HostAdminPassword"], _appConfiguration["Seed:TenantAdminPassword"]);
        }
    }
}
