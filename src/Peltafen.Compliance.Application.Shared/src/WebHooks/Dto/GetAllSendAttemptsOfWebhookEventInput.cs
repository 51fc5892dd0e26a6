/*
 * Names a webhook event by its string id to list its send attempts.
 */
namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllSendAttemptsOfWebhookEventInput
    {
        public string Id { get; set; }
    }
}
