/*
 * Input holding the id of the subscription payment an invoice is created for.
 */
namespace Peltafen.Compliance.MultiTenancy.Accounting.Dto
{
    public class CreateInvoiceDto
    {
        public long SubscriptionPaymentId { get; set; }
    }
}
