/*
 * Carries paging, sorting and the filters for listing tenants, including optional date ranges on
 * subscription end and creation.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.MultiTenancy.Dto
{
    /// <summary>
    /// Filters of the tenant list; EditionId is applied only when EditionIdSpecified is set.
    /// </summary>
    public class GetTenantsInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public DateTime? SubscriptionEndDateStart { get; set; }

        public DateTime? SubscriptionEndDateEnd { get; set; }

        public DateTime? CreationDateStart { get; set; }

        public DateTime? CreationDateEnd { get; set; }

        public int? EditionId { get; set; }

        public bool EditionIdSpecified { get; set; }

        public bool OnlyTemplate { get; set; }

        /// <summary>
        /// Fills a default sort by TenancyName when Sorting is null, empty or whitespace, so the
        /// list query always gets a sort column.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "TenancyName";
            }
        }
    }
}
