/*
 * Builds and runs the generic host. Startup configures the web part, and UseCastleWindsor makes
 * ABP's Castle Windsor container supply the service provider instead of the default one.
 */
using Abp.AspNetCore.Dependency;
using Abp.Dependency;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;

namespace Peltafen.Compliance.Web.Startup
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>())
                .UseCastleWindsor(IocManager.Instance.IocContainer);
        }
    }
}
