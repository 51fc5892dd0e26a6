using Abp.Domain.Entities.Auditing;

namespace Peltafen.Compliance.MultiTenancy.Payments
{
    /// <summary>
    /// A payment of a tenant's subscription, as CustomDtoMapper maps it to its DTOs.
    /// </summary>
    public class SubscriptionPayment : FullAuditedEntity<long>
    {
        public string Description { get; set; }

        public string Gateway { get; set; }

        public decimal Amount { get; set; }

        public int? EditionId { get; set; }

        public int TenantId { get; set; }

        public int DayCount { get; set; }

        public string Status { get; set; }

        public string ExternalPaymentId { get; set; }
    }
}
