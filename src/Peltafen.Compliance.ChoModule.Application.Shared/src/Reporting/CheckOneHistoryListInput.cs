/*
 * Paged and sorted query input with an optional text Filter and a nullable From and To range; ABP
 * calls Normalize on IShouldNormalize inputs before the service method runs.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Abp.Timing;
using Peltafen.Compliance.Dto;
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.ChoModule.Reporting
{
    public class CheckOneHistoryListInput : PagedAndSortedInputDto, IShouldNormalize
    {

        public string Filter { get; set; }

        public DateTime? From { get; set; }

        public DateTime? To { get; set; }
        /// <summary>
        /// A blank Sorting inherited from PagedAndSortedInputDto becomes CreatedAt DESC. Filter is
        /// trimmed, e.g. "  ab " becomes "ab", and a blank or whitespace-only Filter becomes null.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "CreatedAt DESC";
            }

            Filter = string.IsNullOrWhiteSpace(Filter) ? null : Filter.Trim();
        }
    }
}
