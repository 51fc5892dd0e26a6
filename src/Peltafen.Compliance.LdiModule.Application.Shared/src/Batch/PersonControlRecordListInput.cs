/*
 * Pages the person records of one control, filtered by text and by result names passed as strings.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class PersonControlRecordListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        [Required]
        public long ControlId { get; set; }

        public string Filter { get; set; }

        public string SystemResult { get; set; }

        public string EvaluationResult { get; set; }

        public void Normalize()
        {
            // Blank sorting defaults to the most recently checked records first; the filter is
            // trimmed.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "LastCheckedOnUtc Desc";
            }

            Filter = Filter?.Trim();
        }
    }
}
