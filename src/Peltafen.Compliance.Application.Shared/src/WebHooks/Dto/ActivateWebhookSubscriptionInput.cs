/*
 * Input that marks a webhook subscription, found by its Guid, active or inactive.
 */
using System;

namespace Peltafen.Compliance.WebHooks.Dto
{
    public class ActivateWebhookSubscriptionInput
    {
        public Guid SubscriptionId { get; set; }

        public bool IsActive { get; set; }
    }
}
