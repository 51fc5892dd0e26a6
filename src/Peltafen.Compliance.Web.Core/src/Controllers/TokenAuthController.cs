/*
 * Checks credentials through LogInManager. On success it builds a signed JWT from the login
 * identity's claims plus a subject and a unique token id. The issuer, audience, signing key and
 * lifetime come from the TokenAuthConfiguration that ComplianceWebCoreModule filled.
 */
using System;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.UI;
using Microsoft.AspNetCore.Mvc;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Peltafen.Compliance.Authorization;
using Peltafen.Compliance.Web.Authentication;

namespace Peltafen.Compliance.Web.Controllers
{
    /// <summary>
    /// Logs a user in and hands back a bearer token for the API.
    /// </summary>
    [Route("api/[controller]/[action]")]
    public class TokenAuthController : ComplianceControllerBase
    {
        private readonly LogInManager _logInManager;
        private readonly TokenAuthConfiguration _configuration;

        public TokenAuthController(LogInManager logInManager, TokenAuthConfiguration configuration)
        {
            _logInManager = logInManager;
            _configuration = configuration;
        }

        [HttpPost]
        public async Task<AuthenticateResultModel> Authenticate([FromBody] AuthenticateModel model)
        {
            var loginResult = await _logInManager.LoginAsync(model.UserNameOrEmailAddress, model.Password, model.TenancyName);
            // Any result other than Success becomes a user-facing error, with the result type's
            // name as the details.
            if (loginResult.Result != AbpLoginResultType.Success)
            {
                throw new UserFriendlyException("Login failed!", loginResult.Result.ToString());
            }

            var claims = loginResult.Identity.Claims.ToList();
            // sub carries the user id, and it stays sub when read back because MapInboundClaims is
            // off. jti is a new GUID for each token.
            claims.Add(new Claim(JwtRegisteredClaimNames.Sub, loginResult.User.Id.ToString()));
            claims.Add(new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()));

            // NotBefore and Expires share one UTC instant, so with a one-day Expiration the token
            // stops validating exactly 24 hours later.
            var now = DateTime.UtcNow;
            var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = _configuration.Issuer,
                Audience = _configuration.Audience,
                Subject = new ClaimsIdentity(claims),
                NotBefore = now,
                Expires = now.Add(_configuration.Expiration),
                SigningCredentials = _configuration.SigningCredentials
            });

            // ExpireInSeconds casts TotalSeconds to int, giving 86400 for one day. TenantId is
            // null when no tenant came back from the login.
            return new AuthenticateResultModel
            {
                AccessToken = token,
                ExpireInSeconds = (int)_configuration.Expiration.TotalSeconds,
                UserId = loginResult.User.Id,
                TenantId = loginResult.Tenant?.Id
            };
        }
    }
}
