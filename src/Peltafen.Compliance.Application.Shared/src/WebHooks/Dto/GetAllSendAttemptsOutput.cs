/*
 * One send attempt with its event id, webhook name, payload data and response; the status code is
 * nullable, and there is no modification time.
 */
using System;
using System.Net;

namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllSendAttemptsOutput
    {
        public Guid Id { get; set; }

        public Guid WebhookEventId { get; set; }

        public string WebhookName { get; set; }

        public string Data { get; set; }

        public string Response { get; set; }

        public HttpStatusCode? ResponseStatusCode { get; set; }

        public DateTime CreationTime { get; set; }
    }
}
