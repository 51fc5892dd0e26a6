/*
 * Paged, sorted inbox query for a unit, with text, type, date and process-inbox filters. Normalize
 * fills defaults and turns From and To into a range of whole days.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Workflows.Inbox
{
    public class GetInboxInput : PagedAndSortedInputDto, IShouldNormalize
    {
        [Required]
        public long OrganizationUnitId { get; set; }

        public string FilterText { get; set; }

        public string[] EventTypes { get; set; }

        public bool AssignedToMe { get; set; }

        public bool Expired { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        /// <summary>
        /// Which rows to list (InboxViewModel.ShowType_*).
        /// </summary>
        public int ShowType { get; set; }

        public int? EventTypeFilter { get; set; }

        public string EventNumberFilter { get; set; }

        /// <summary>
        /// The process inbox: the tenants to read ("1,2"; the current one when empty), the status
        /// of the instances, and the rows' dynamic filters with their values.
        /// </summary>
        public string TenantId { get; set; }

        public bool ProcessParticipant { get; set; }

        public string Status { get; set; }

        public bool ReverifyTask { get; set; }

        public System.Collections.Generic.List<Processes.DynamicFilter> DynamicFilters { get; set; }

        public object[] DynamicFilterParameters { get; set; }

        public void Normalize()
        {
            // A filter text that IsPresent rejects becomes null.
            FilterText = FilterText.IsPresent() ? FilterText : null;

            // Null event types become an empty array, so later code can iterate without a null
            // check.
            EventTypes = EventTypes ?? Array.Empty<string>();

            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Default ASC";
            }

            // No start, or DateTime.MinValue, leaves the range open at MinValue; otherwise the
            // time of day is dropped.
            From = From == null || From == DateTime.MinValue ? DateTime.MinValue : From.Value.Date;
            To = To == null || To == DateTime.MinValue ? DateTime.MaxValue : To.Value.Date;

            // Reversed bounds are swapped: From day 10 at 14:00 and To day 5 become From day 5, To
            // day 10.
            if (From > To)
            {
                (To, From) = (From, To);
            }

            if (To != DateTime.MaxValue)
            {
                // An explicit end covers its whole day, so day 10 becomes day 10 at 23:59:59;
                // MaxValue is skipped because adding a day to it would overflow.
                To = To.Value.Date.AddDays(1).AddSeconds(-1);
            }
        }
    }
}
