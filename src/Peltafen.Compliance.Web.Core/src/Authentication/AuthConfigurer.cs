/*
 * Makes JWT bearer the default authentication and challenge scheme, and checks incoming tokens
 * against the issuer, audience and symmetric key read from configuration. ComplianceWebCoreModule
 * reads the same three keys to sign tokens, so both places must stay in step.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace Peltafen.Compliance.Web.Authentication
{
    /// <summary>
    /// Bearer authentication for every request, with the token settings of appsettings.json.
    /// </summary>
    public static class AuthConfigurer
    {
        public static void Configure(IServiceCollection services, IConfiguration configuration)
        {
            services.AddAuthentication(options =>
            {
                // Because both defaults are bearer, an unauthenticated request gets a 401
                // challenge, not a redirect.
                options.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                options.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            }).AddJwtBearer(JwtBearerDefaults.AuthenticationScheme, options =>
            {
                options.Audience = configuration["Authentication:JwtBearer:Audience"];
                // This keeps claim types as they are written in the token, so sub stays sub
                // instead of being mapped to a ClaimTypes URI.
                options.MapInboundClaims = false;
                // The key bytes are the ASCII encoding of the configured string, matching the
                // signing key. Lifetime validation rejects tokens whose exp has passed.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(configuration["Authentication:JwtBearer:SecurityKey"])),
                    ValidateIssuer = true,
                    ValidIssuer = configuration["Authentication:JwtBearer:Issuer"],
                    ValidateAudience = true,
                    ValidAudience = configuration["Authentication:JwtBearer:Audience"],
                    ValidateLifetime = true
                };
            });
        }
    }
}
