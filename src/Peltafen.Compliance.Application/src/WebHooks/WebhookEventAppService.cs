/*
 * Returns one stored webhook event, scoped to the caller's tenant, to callers holding the
 * webhook-subscription administration permission.
 */
using System;
using System.Threading.Tasks;
using Abp.Authorization;
using Abp.Webhooks;
using Peltafen.Compliance.Authorization;

namespace Peltafen.Compliance.WebHooks;

[AbpAuthorize(AppPermissions.Pages_Administration_WebhookSubscription)]
public class WebhookEventAppService : ComplianceAppServiceBase, IWebhookEventAppService
{
    private readonly IWebhookEventStore _webhookEventStore;

    public WebhookEventAppService(IWebhookEventStore webhookEventStore)
    {
        _webhookEventStore = webhookEventStore;
    }

    public async Task<WebhookEvent> Get(string id)
    {
        // Guid.Parse throws on a null or malformed id, and a host caller passes a null TenantId.
        return await _webhookEventStore.GetAsync(AbpSession.TenantId, Guid.Parse(id));
    }
}
