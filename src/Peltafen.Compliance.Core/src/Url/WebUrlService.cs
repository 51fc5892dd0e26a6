/*
 * Reads the server and client root address formats from configuration. It always returns them
 * ending in a slash. When the "{TENANCY_NAME}" placeholder appears, it is filled in per tenant.
 * The client address falls back to the server one, so a deployment with one address needs only the
 * server setting.
 */
using Abp.Dependency;
using Abp.Extensions;
using Microsoft.Extensions.Configuration;

namespace Peltafen.Compliance.Url
{
    /// <summary>
    /// Reads the root addresses from the settings "App:ServerRootAddress" and
    /// "App:ClientRootAddress" (the host's own address, e.g. http://127.0.0.1:5000/). A
    /// "{TENANCY_NAME}." placeholder becomes the tenancy name followed by a dot, or nothing for the
    /// host.
    /// </summary>
    public class WebUrlService : IWebUrlService, ITransientDependency
    {
        public const string TenancyNamePlaceHolder = "{TENANCY_NAME}";

        private readonly IConfiguration _configuration;

        public WebUrlService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string ServerRootAddressFormat => EnsureEndsWithSlash(_configuration["App:ServerRootAddress"]);

        /// <summary>
        /// Falls back to the server format when App:ClientRootAddress is absent. That value already
        /// ends in a slash, so it passes through unchanged.
        /// </summary>
        public string ClientRootAddressFormat => EnsureEndsWithSlash(_configuration["App:ClientRootAddress"] ?? ServerRootAddressFormat);

        public string GetServerRootAddress(string tenancyName = null)
        {
            return ReplaceTenancyName(ServerRootAddressFormat, tenancyName);
        }

        public string GetClientRootAddress(string tenancyName = null)
        {
            return ReplaceTenancyName(ClientRootAddressFormat, tenancyName);
        }

        private static string ReplaceTenancyName(string format, string tenancyName)
        {
            // Without the placeholder, the same address serves every tenant.
            if (!format.Contains(TenancyNamePlaceHolder))
            {
                return format;
            }

            // Folds "{TENANCY_NAME}." into the bare placeholder so the dot comes back only with a
            // real name. For example, "a.{TENANCY_NAME}.b/" becomes "a.acme.b/" for acme and
            // "a.b/" for the host.
            format = format.Replace(TenancyNamePlaceHolder + ".", TenancyNamePlaceHolder);

            // Null, empty and the literal "host" all mean the host, which drops the placeholder
            // entirely.
            return tenancyName.IsNullOrEmpty() || tenancyName == "host"
                ? format.Replace(TenancyNamePlaceHolder, string.Empty)
                : format.Replace(TenancyNamePlaceHolder, tenancyName + ".");
        }

        private static string EnsureEndsWithSlash(string address) => address.EndsWith("/") ? address : address + "/";
    }
}
