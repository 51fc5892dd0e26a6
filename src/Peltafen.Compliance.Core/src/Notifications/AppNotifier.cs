/*
 * Builds a localizable message for each application event, fills its properties with the event's
 * values, and publishes it under one of the notification names declared here. The user and
 * customer events go to the subscribers of one tenant. The document events go only to the users
 * passed in.
 */
using System.Threading.Tasks;
using Abp;
using Abp.Localization;
using Abp.Notifications;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.Notifications
{
    /// <summary>
    /// Publishes the application's notifications through ABP's notification publisher; the texts
    /// are localizable messages of the "Compliance" source with the values as properties.
    /// </summary>
    public class AppNotifier : Abp.Domain.Services.DomainService, IAppNotifier
    {
        /// <summary>
        /// Users subscribe by these names, and each method publishes under one of them.
        /// </summary>
        public const string NewUserCreated = "App.NewUserCreated";
        public const string NewDocumentPublished = "App.NewDocumentPublished";
        public const string DocumentExpired = "App.DocumentExpired";
        public const string CustomerCreditChanged = "App.CustomerCreditChanged";

        private readonly INotificationPublisher _notificationPublisher;

        public AppNotifier(INotificationPublisher notificationPublisher)
        {
            _notificationPublisher = notificationPublisher;
        }

        /// <summary>
        /// Goes to the subscribers of the new user's tenant.
        /// </summary>
        public async Task NewUserCreatedAsync(User user)
        {
            // The text comes from the Compliance source under this key.
            var data = new LocalizableMessageNotificationData(
                new LocalizableString("NewUserCreatedNotificationMessage", ComplianceConsts.LocalizationSourceName));

            // Stored as named properties of the notification data, next to the localizable
            // message.
            data["userName"] = user.UserName;
            data["emailAddress"] = user.EmailAddress;

            // The user's tenant (null for a host user) is the only tenant targeted, so only its
            // subscribers receive the notification.
            await _notificationPublisher.PublishAsync(NewUserCreated, data, tenantIds: new[] { user.TenantId });
        }

        public async Task NewDocumentPublishedAsync(DocumentDefinition documentDefinition, UserIdentifier[] users)
        {
            var data = new LocalizableMessageNotificationData(
                new LocalizableString("NewDocumentPublishedNotificationMessage", ComplianceConsts.LocalizationSourceName));

            data["documentName"] = documentDefinition.Name;
            data["version"] = documentDefinition.Version;

            // Delivery is limited to the given users rather than going to a whole tenant.
            await _notificationPublisher.PublishAsync(NewDocumentPublished, data, userIds: users);
        }

        public async Task DocumentExpiredAsync(Document document, UserIdentifier[] publishers, string readerName)
        {
            var data = new LocalizableMessageNotificationData(
                new LocalizableString("DocumentExpiredNotificationMessage", ComplianceConsts.LocalizationSourceName));

            // The null-conditional keeps a document whose definition is not loaded from throwing;
            // the name is then null.
            data["documentName"] = document.DocumentDefinition?.Name;
            data["readerName"] = readerName;

            await _notificationPublisher.PublishAsync(DocumentExpired, data, userIds: publishers);
        }

        /// <summary>
        /// Goes to the subscribers of the customer's tenant: the credit waits for approval.
        /// </summary>
        public async Task CustomerCreditChangedAsync(Customer customer)
        {
            var data = new LocalizableMessageNotificationData(
                new LocalizableString("CustomerCreditChangedNotificationMessage", ComplianceConsts.LocalizationSourceName));

            data["customerName"] = customer.BusinessName;
            data["creditAmount"] = customer.CreditAmount;
            data["creditDays"] = customer.CreditDays;

            // tenantIds takes nullable ids, so the customer's tenant goes into an int? array.
            await _notificationPublisher.PublishAsync(CustomerCreditChanged, data, tenantIds: new int?[] { customer.TenantId });
        }
    }
}
