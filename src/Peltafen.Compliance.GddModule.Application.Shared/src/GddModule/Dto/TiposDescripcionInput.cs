using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule.Dto
{
    /// <summary>
    /// Lists the tenant's description types; Filter matches the title.
    /// </summary>
    public class TiposDescripcionInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        public void Normalize()
        {
            // With no sort given, the list is ordered by Titulo.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Titulo";
            }
        }
    }
}
