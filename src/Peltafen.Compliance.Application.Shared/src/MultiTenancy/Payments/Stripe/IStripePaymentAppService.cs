/*
 * Declares Stripe payment calls: creating a payment session, which returns a string, and
 * confirming and fetching payments from input objects. It also reads the Stripe configuration, the
 * only synchronous member.
 */
using Abp.Application.Services;
using Abp.Dependency;
using System.Threading.Tasks;
using Peltafen.Compliance.MultiTenancy.Payments.Dto;
using Peltafen.Compliance.MultiTenancy.Payments.Stripe.Dto;

namespace Peltafen.Compliance.MultiTenancy.Payments.Stripe
{
    public interface IStripePaymentAppService : IApplicationService, ITransientDependency
    {
        Task ConfirmPayment(StripeConfirmPaymentInput input);

        StripeConfigurationDto GetConfiguration();

        Task<SubscriptionPaymentDto> GetPaymentAsync(StripeGetPaymentInput input);

        Task<string> CreatePaymentSession(StripeCreatePaymentSessionInput input);
    }
}
