/*
 * Holds a tenant logo and its file type; HasLogo is true only when both strings are non-null and
 * not blank.
 */
using Abp.Extensions;

namespace Peltafen.Compliance.Tenants
{
    public class GetTenantLogoOutput
    {
        public string Logo { get; set; }

        public string LogoFileType { get; set; }

        public bool HasLogo => !(Logo.IsNullOrWhiteSpace() || LogoFileType.IsNullOrWhiteSpace());

        public GetTenantLogoOutput()
        {
        }

        /// <summary>
        /// The profilePicture argument becomes Logo.
        /// </summary>
        public GetTenantLogoOutput(string profilePicture, string logoFileType)
        {
            Logo = profilePicture;
            LogoFileType = logoFileType;
        }
    }
}
