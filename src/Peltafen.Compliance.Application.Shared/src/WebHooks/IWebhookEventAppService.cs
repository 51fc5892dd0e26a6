/*
 * Returns ABP's WebhookEvent entity for a string id, not a DTO.
 */
using System.Threading.Tasks;
using Abp.Webhooks;

namespace Peltafen.Compliance.WebHooks
{
    public interface IWebhookEventAppService
    {
        Task<WebhookEvent> Get(string id);
    }
}
