/*
 * Pages, sorts and filters accounts. Normalize defaults Sorting to NumeroCuenta through nameof, so
 * a rename of that property keeps the default in step, and it trims Filter or sets it to null.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.SosModule.Universal
{
    public class SosCuentaListInput : PagedSortedAndFilteredWithShowDeletedItemsInputDto, IShouldNormalize
    {
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
                Sorting = nameof(SosCuentaDto.NumeroCuenta);
            Filter = Filter.IsPresent() ? Filter.Trim() : null;
        }
    }
}
