/*
 * Builds the e-mail activation link format. A tenant id is resolved to its tenancy name through
 * the tenant store. The client root address for that name comes from WebUrlService, and then the
 * route and the placeholders for the mailer are appended.
 */
using Abp.Dependency;
using Abp.MultiTenancy;

namespace Peltafen.Compliance.Url
{
    /// <summary>
    /// Links on the client root address (setting "App:ClientRootAddress").
    /// </summary>
    public class AppUrlService : IAppUrlService, ITransientDependency
    {
        private const string EmailActivationRoute = "account/confirm-email";

        private readonly WebUrlService _webUrlService;
        private readonly ITenantStore _tenantStore;

        public AppUrlService(WebUrlService webUrlService, ITenantStore tenantStore)
        {
            _webUrlService = webUrlService;
            _tenantStore = tenantStore;
        }

        public string CreateEmailActivationUrlFormat(int? tenantId)
        {
            return CreateEmailActivationUrlFormat(GetTenancyNameOrNull(tenantId));
        }

        public string CreateEmailActivationUrlFormat(string tenancyName)
        {
            var url = _webUrlService.GetClientRootAddress(tenancyName) + EmailActivationRoute + "?userId={userId}&confirmationCode={confirmationCode}";

            // The host (null tenancy name) gets no tenancyName parameter. The name is escaped so
            // that characters such as & or spaces cannot break the query string.
            if (tenancyName != null)
            {
                url += "&tenancyName=" + System.Uri.EscapeDataString(tenancyName);
            }

            return url;
        }

        private string GetTenancyNameOrNull(int? tenantId)
        {
            // A null id or an id the store does not find both yield null, so the link is then
            // built as the host's.
            return tenantId.HasValue ? _tenantStore.Find(tenantId.Value)?.TenancyName : null;
        }
    }
}
