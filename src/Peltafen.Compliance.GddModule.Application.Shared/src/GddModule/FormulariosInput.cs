using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists forms; Filter matches the name.
    /// </summary>
    public class FormulariosInput : PagedSortedAndFilteredInputDto, IShouldNormalize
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
