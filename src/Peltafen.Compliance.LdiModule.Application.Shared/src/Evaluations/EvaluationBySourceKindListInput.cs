/*
 * Holds the filters and paging of the evaluations-by-source-kind list. Because the class
 * implements IShouldNormalize, ABP calls Normalize during input validation, before the service
 * method runs.
 */
using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Filters of the evaluations-by-source-kind list. An empty sort falls back to newest first.
    /// </summary>
    public class EvaluationBySourceKindListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public int[] SourceKindIds { get; set; }

        public long[] CreatedByIds { get; set; }

        public long[] EvaluatedByIds { get; set; }

        public string SystemResult { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "CreatedOnUtc Desc";
            }

            // Trims the filter and keeps null as null. A filter of only spaces becomes an empty
            // string, not null.
            Filter = Filter?.Trim();
        }
    }
}
