/*
 * Describes one available webhook by name, display name and description.
 */
namespace Peltafen.Compliance.WebHooks.Dto
{
    public class GetAllAvailableWebhooksOutput
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
