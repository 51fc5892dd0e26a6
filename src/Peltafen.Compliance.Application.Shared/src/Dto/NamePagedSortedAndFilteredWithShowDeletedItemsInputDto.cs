/*
 * Input normalization that defaults sorting to Name and tidies the filter.
 */
using Abp.Runtime.Validation;

namespace Peltafen.Compliance.Dto
{
    public class NamePagedSortedAndFilteredWithShowDeletedItemsInputDto : PagedSortedAndFilteredWithShowDeletedItemsInputDto, IShouldNormalize
    {
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Name";            
            }

            // A present Filter is trimmed; otherwise it is set to null.
            Filter = Filter.IsPresent() ? Filter.Trim() : null;
        }
    }
}
