/*
 * Filter, paging and sort input for the alert list; Normalize fills a default sort, turns the date
 * pair into a whole-day range and leaves the configuration id array non-null.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public partial class SosAlertListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public SosAlertListInput()
        {
            AlertConfigurationIds = Array.Empty<long>();
        }

        [Required]
        public DateTime From { get; set; }
        [Required]
        public DateTime To { get; set; }
        public long AlertNo { get; set; }
        public string Identification { get; set; }
        public bool IsInCase { get; set; }
        public SosAlertTreatmentStateFilter TreatmentState { get; set; }
        public SosAlertQualification? Qualification { get; set; }
        public long[] AlertConfigurationIds { get; set; }

        public void Normalize()
        {
            // The default sort is CreatedOnUtc with no direction keyword.
            if (string.IsNullOrWhiteSpace(Sorting))
                Sorting = nameof(SosAlertListView.CreatedOnUtc);

            // Dates given in reverse order are swapped first, so both days stay whole after the
            // upper date becomes 23:59:59 of its day.
            if (From > To)
            {
                var tmp = To;
                To = From;
                From = tmp;
            }
            // Example: From at 14:30 on one day and To at 09:00 on a later day end as 00:00:00 of
            // the first day and 23:59:59 of the second, so inclusive comparisons cover both days
            // completely.
            From = From.Date;
            To = To.Date.AddDays(1).AddSeconds(-1);

            AlertConfigurationIds ??= Array.Empty<long>();
        }
    }
}
