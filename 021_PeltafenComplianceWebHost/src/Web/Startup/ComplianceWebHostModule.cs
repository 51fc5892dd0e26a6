using Abp.Hangfire;
using Abp.Hangfire.Configuration;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.Extensions.Configuration;
using Peltafen.Compliance.EntityFrameworkCore.Seed;

namespace Peltafen.Compliance.Web.Startup
{
    /// <summary>
    /// The program's start: the web layer, the database and every application module.
    /// </summary>
    [DependsOn(
        typeof(ComplianceWebCoreModule),
        typeof(AbpHangfireAspNetCoreModule))]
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
