/*
 * Paged input for send attempts, filtered by a subscription id held as a string.
 */
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllSendAttemptsInput : PagedInputDto
    {
        public string SubscriptionId { get; set; }
    }
}
