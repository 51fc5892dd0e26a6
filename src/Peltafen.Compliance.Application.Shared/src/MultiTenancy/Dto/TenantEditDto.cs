using System;
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// A tenant's editable data; maps both ways onto the tenant.
    /// </summary>
    public class TenantEditDto : EntityDto
    {
        public string TenancyName { get; set; }

        public string Name { get; set; }

        public string ConnectionString { get; set; }

        public int? EditionId { get; set; }

        public bool IsActive { get; set; }

        public DateTime? SubscriptionEndDateUtc { get; set; }

        public bool IsInTrialPeriod { get; set; }
    }
}
