/*
 * Bodies of the token login: credentials and an optional tenancy name go in, and a bearer token
 * with its lifetime, user id and tenant id comes out.
 */
using System.ComponentModel.DataAnnotations;

namespace Peltafen.Compliance.Web.Authentication
{
    public class AuthenticateModel
    {
        [Required]
        public string UserNameOrEmailAddress { get; set; }

        [Required]
        public string Password { get; set; }

        /// <summary>The tenant to log in to; empty for the host.</summary>
        public string TenancyName { get; set; }
    }

    public class AuthenticateResultModel
    {
        public string AccessToken { get; set; }

        /// <summary>
        /// With the one-day expiration, this is 86400.
        /// </summary>
        public int ExpireInSeconds { get; set; }

        public long UserId { get; set; }

        public int? TenantId { get; set; }
    }
}
