/*
 * Declares the notifications the application publishes: a new user, a newly published document, an
 * expired document and a changed customer credit; AppNotifier implements each one.
 */
using System.Threading.Tasks;
using Abp;
using Peltafen.Compliance.Authorization.Users;
using Peltafen.Compliance.Documents;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.Notifications
{
    /// <summary>
    /// Publishes the application's own notifications to users.
    /// </summary>
    public interface IAppNotifier
    {
        Task NewUserCreatedAsync(User user);

        Task NewDocumentPublishedAsync(DocumentDefinition documentDefinition, UserIdentifier[] users);

        Task DocumentExpiredAsync(Document document, UserIdentifier[] publishers, string readerName);

        Task CustomerCreditChangedAsync(Customer customer);
    }
}
