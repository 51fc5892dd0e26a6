using System;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Filters of the evaluations list; result and kind filters are names, an unknown name turns
    /// the filter off. An empty sort falls back to newest first.
    /// </summary>
    public class EvaluationListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }

        public long[] CreatedByIds { get; set; }

        public long[] EvaluatedByIds { get; set; }

        public int? ServiceKindId { get; set; }

        public string SystemResult { get; set; }

        public string EvaluationResult { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "CreatedOnUtc Desc";
            }

            Filter = Filter?.Trim();
        }
    }
}
