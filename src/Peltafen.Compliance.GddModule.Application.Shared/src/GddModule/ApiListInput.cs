using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists API calls; Filter matches the name or the description.
    /// </summary>
    public class ApiListInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        public void Normalize()
        {
            // With no sort given, the list is ordered by Nombre.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Nombre";
            }
        }
    }
}
