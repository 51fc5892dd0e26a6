/*
 * Confirms a payment from a long payment id and a PayPal order id. It also returns the PayPal
 * configuration synchronously.
 */
using System.Threading.Tasks;
using Peltafen.Compliance.MultiTenancy.Payments.PayPal.Dto;
using Abp.Application.Services;
using Abp.Dependency;

namespace Peltafen.Compliance.MultiTenancy.Payments.PayPal
{
    public interface IPayPalPaymentAppService : IApplicationService, ITransientDependency
    {
        Task ConfirmPayment(long paymentId, string paypalOrderId);
        
        PayPalConfigurationDto GetConfiguration();
    }
} 
