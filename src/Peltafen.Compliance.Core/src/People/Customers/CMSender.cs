using System.Threading.Tasks;
using Abp.Dependency;
using Peltafen.Compliance.Notifications;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Customer-management notices (CM) about a customer.
    /// </summary>
    public enum CMOption
    {
        /// <summary>
        /// The customer's credit (amount or days) changed and waits for approval.
        /// </summary>
        CreditUp
    }

    public interface ICMSender
    {
        Task Send(Customer customer, CMOption option);
    }

    /// <summary>
    /// Sends the customer-management notices as the application's notifications (IAppNotifier).
    /// </summary>
    public class CMSender : ICMSender, ITransientDependency
    {
        private readonly IAppNotifier _appNotifier;

        public CMSender(IAppNotifier appNotifier)
        {
            _appNotifier = appNotifier;
        }

        public async Task Send(Customer customer, CMOption option)
        {
            switch (option)
            {
                case CMOption.CreditUp:
                    await _appNotifier.CustomerCreditChangedAsync(customer);
                    break;
            }
        }
    }
}
