using System;
using Microsoft.IdentityModel.Tokens;

namespace Peltafen.Compliance.Web.Authentication
{
    /// <summary>
    /// The JWT settings of appsettings.json's Authentication:JwtBearer section.
    /// </summary>
    public class TokenAuthConfiguration
    {
        public string Issuer { get; set; }

        public string Audience { get; set; }

        public SigningCredentials SigningCredentials { get; set; }

        public TimeSpan Expiration { get; set; }
    }
}
