/*
 * Lists an account's people by a required CuentaId, paged, sorted and filtered. Normalize defaults
 * Sorting to the string path "Person.Name", which the compiler does not check, and it trims Filter
 * or sets it to null.
 */
using System.ComponentModel.DataAnnotations;
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaPersonListInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        [Required]
        public long CuentaId { get; set; }
        public bool ShowDeletedItems { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
                Sorting = "Person.Name";
            Filter = Filter.IsPresent() ? Filter.Trim() : null;
        }
    }
}
