using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.MultiTenancy.Payments.Dto
{
    /// <summary>
    /// A payment of a tenant's subscription.
    /// </summary>
    public class SubscriptionPaymentDto : EntityDto<long>
    {
        public string Description { get; set; }

        public int TenantId { get; set; }

        public decimal Amount { get; set; }

        public int EditionId { get; set; }

        public int DayCount { get; set; }

        public string ExternalPaymentId { get; set; }
    }

    /// <summary>
    /// A payment as listed.
    /// </summary>
    public class SubscriptionPaymentListDto : EntityDto<long>
    {
        public string Gateway { get; set; }

        public decimal Amount { get; set; }

        public int EditionId { get; set; }

        public int DayCount { get; set; }

        public string Status { get; set; }

        public string ExternalPaymentId { get; set; }

        public System.DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// A payment as shown to pay it.
    /// </summary>
    public class SubscriptionPaymentInfoDto
    {
        public decimal Amount { get; set; }

        public string Description { get; set; }
    }
}
