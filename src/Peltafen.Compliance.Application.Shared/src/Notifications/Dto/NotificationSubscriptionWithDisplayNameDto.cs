namespace Peltafen.Compliance.Notifications.Dto
{
    /// <summary>
    /// A notification the user may subscribe to, with its display name.
    /// </summary>
    public class NotificationSubscriptionWithDisplayNameDto
    {
        public string Name { get; set; }

        public bool IsSubscribed { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }
    }
}
