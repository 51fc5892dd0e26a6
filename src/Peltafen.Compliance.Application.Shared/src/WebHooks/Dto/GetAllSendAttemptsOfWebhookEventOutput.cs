/*
 * One send attempt of a webhook event: target URI, subscription, response text and audit times;
 * ResponseStatusCode is nullable, so an attempt can carry no status.
 */
using System;
using System.Net;

namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllSendAttemptsOfWebhookEventOutput
    {
        public Guid Id { get; set; }

        public string WebhookUri { get; set; }

        public Guid WebhookSubscriptionId { get; set; }

        public string Response { get; set; }

        public HttpStatusCode? ResponseStatusCode { get; set; }

        public DateTime CreationTime { get; set; }

        public DateTime? LastModificationTime { get; set; }
    }
}
