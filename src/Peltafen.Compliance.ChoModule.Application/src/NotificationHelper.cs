/*
 * Wraps a localizable message in notification data, optionally adds extra named values, and
 * publishes the result to exactly one user through the injected INotificationPublisher.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Abp;
using Abp.Localization;
using Abp.Notifications;

namespace Peltafen.Compliance.ChoModule
{
    public class NotificationHelper
    {
        private readonly INotificationPublisher _notificationPublisher;

        public NotificationHelper(INotificationPublisher notificationPublisher)
        {
            _notificationPublisher = notificationPublisher;
        }

        public async Task SendNotificationAsync(string notificationName, UserIdentifier user, LocalizableString message, IDictionary<string, object> messageData= null, NotificationSeverity severity = NotificationSeverity.Info)
        {
            var notificationData = new LocalizableMessageNotificationData(message);

            // A null messageData adds nothing. Each entry is written by key through the indexer,
            // so it replaces any value already stored under the same key.
            if (messageData is not null)
            {
                foreach (var item in messageData)
                {
                    notificationData[item.Key] = item.Value;
                }
            }

            // Severity defaults to Info, and the one-element userIds array limits delivery to the
            // given user.
            await _notificationPublisher.PublishAsync(
                notificationName,
                notificationData,
                severity: severity,
                userIds: new[] { user }
            );
        }
    }
}
