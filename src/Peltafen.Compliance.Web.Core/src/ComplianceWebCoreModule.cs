/*
 * Sets the default connection string and fills the token settings before initialization, then
 * registers this assembly's classes by convention. The filled TokenAuthConfiguration is what
 * TokenAuthController signs with.
 */
using System;
using System.Text;
using Abp.AspNetCore;
using Abp.Modules;
using Abp.Reflection.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using Peltafen.Compliance.EntityFrameworkCore;
using Peltafen.Compliance.Web.Authentication;

namespace Peltafen.Compliance.Web
{
    /// <summary>
    /// The web layer: MVC controllers, app services as HTTP API and the bearer token settings.
    /// </summary>
    [DependsOn(
        typeof(ComplianceEntityFrameworkCoreModule),
        typeof(AbpAspNetCoreModule))]
    public class ComplianceWebCoreModule : AbpModule
    {
        private readonly IConfiguration _appConfiguration;

        public ComplianceWebCoreModule(IConfiguration appConfiguration)
        {
            _appConfiguration = appConfiguration;
        }

        public override void PreInitialize()
        {
            Configuration.DefaultNameOrConnectionString = _appConfiguration.GetConnectionString("Default");
            ConfigureTokenAuth();
        }

        private void ConfigureTokenAuth()
        {
            // ABP registers this with a singleton lifestyle by default, so the instance filled
            // here is the one later injected into TokenAuthController.
            IocManager.Register<TokenAuthConfiguration>();
            var tokenAuthConfig = IocManager.Resolve<TokenAuthConfiguration>();
            // This uses the same ASCII-encoded configuration key that AuthConfigurer validates
            // against, and signs with HMAC-SHA256.
            var securityKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_appConfiguration["Authentication:JwtBearer:SecurityKey"]));
            tokenAuthConfig.Issuer = _appConfiguration["Authentication:JwtBearer:Issuer"];
            tokenAuthConfig.Audience = _appConfiguration["Authentication:JwtBearer:Audience"];
            tokenAuthConfig.SigningCredentials = new SigningCredentials(securityKey, SecurityAlgorithms.HmacSha256);
            // One day equals 86400 seconds, the value reported as ExpireInSeconds.
            tokenAuthConfig.Expiration = TimeSpan.FromDays(1);
        }

        public override void Initialize()
        {
            IocManager.RegisterAssemblyByConvention(typeof(ComplianceWebCoreModule).GetAssembly());
        }
    }
}
