/*
 * Paged, sorted input for listing the alerts of one person.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Alerts
{
    public class SosAlertByPersonListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public long PersonId { get; set; }

        public void Normalize()
        {
            // With no sort given, results order by CreatedOnUtc descending, the expression being
            // built from the view property's name.
            if (string.IsNullOrWhiteSpace(Sorting))
                Sorting = $"{nameof(SosAlertListView.CreatedOnUtc)} DESC";
        }
    }
}
