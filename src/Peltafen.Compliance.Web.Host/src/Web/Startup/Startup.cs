/*
 * Sets up the ABP web host. ConfigureServices adds controllers, identity, authentication from
 * configuration, Hangfire backed by PostgreSQL and the ABP module tree rooted at
 * ComplianceWebHostModule. Configure then builds the request pipeline. ASP.NET Core calls these
 * two in that order, after the constructor has set the Npgsql timestamp switch.
 */
using Abp.AspNetCore;
using Abp.AspNetCore.Dependency;
using Abp.Castle.Logging.Log4Net;
using Abp.Hangfire;
using Castle.Facilities.Logging;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Peltafen.Compliance.Identity;
using Peltafen.Compliance.Web.Authentication;

namespace Peltafen.Compliance.Web.Startup
{
    public class Startup
    {
        private readonly IConfiguration _appConfiguration;

        public Startup(IConfiguration configuration)
        {
            // Set before anything opens a PostgreSQL connection (Npgsql reads it once per process);
            // the EF module's own setting comes too late when a module touches Npgsql first.
            System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            _appConfiguration = configuration;
        }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddControllers().AddAbpNewtonsoftJson();

            IdentityRegistrar.Register(services);
            AuthConfigurer.Configure(services, _appConfiguration);

            var connectionString = _appConfiguration.GetConnectionString("Default");
            // Hangfire keeps its jobs in the application's PostgreSQL database, reached through
            // the Default connection string.
            services.AddHangfire(config => config.UsePostgreSqlStorage(options => options.UseNpgsqlConnection(connectionString)));
            // Also runs the job server inside this web process, so queued jobs are executed here.
            services.AddHangfireServer();

            // Registers ABP's modules into this service collection without building a provider,
            // since Windsor supplies that; Castle's logging facility is backed by log4net and
            // configured from log4net.config.
            services.AddAbpWithoutCreatingServiceProvider<ComplianceWebHostModule>(options =>
                options.IocManager.IocContainer.AddFacility<LoggingFacility>(f => f.UseAbpLog4Net().WithConfig("log4net.config")));
        }

        public void Configure(IApplicationBuilder app)
        {
            // ABP's localization is switched off here and added below, after UseAuthentication, so
            // the request's user is known when the culture is chosen. Authorization must stay
            // between UseRouting and UseEndpoints for endpoint metadata to apply.
            app.UseAbp(options => options.UseAbpRequestLocalization = false);
            app.UseRouting();
            app.UseAuthentication();
            app.UseAbpRequestLocalization();
            app.UseAuthorization();
            app.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // With no defaults, this route needs both controller and action in the path; the
                // optional id binds to an action parameter of that name.
                endpoints.MapControllerRoute("default", "{controller}/{action}/{id?}");
            });
        }
    }
}
