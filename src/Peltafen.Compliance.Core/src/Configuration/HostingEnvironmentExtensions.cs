using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;

namespace Peltafen.Compliance.Configuration
{
    public static class HostingEnvironmentExtensions
    {
        /// <summary>
        /// The program's settings as the host reads them: appsettings.json of the content root,
        /// then appsettings.{Environment}.json, then the environment variables.
        /// </summary>
        public static IConfigurationRoot GetAppConfiguration(this IWebHostEnvironment env)
        {
            return new ConfigurationBuilder()
                .SetBasePath(env.ContentRootPath)
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: false)
                .AddJsonFile($"appsettings.{env.EnvironmentName}.json", optional: true, reloadOnChange: false)
                .AddEnvironmentVariables()
                .Build();
        }
    }
}
