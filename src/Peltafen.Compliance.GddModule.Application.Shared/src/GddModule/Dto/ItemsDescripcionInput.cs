using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule.Dto
{
    /// <summary>
    /// Lists the items of one description type; Filter matches the legend or the abbreviation.
    /// </summary>
    public class ItemsDescripcionInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        public int TipoDescripcionId { get; set; }

        public void Normalize()
        {
            // With no sort given, the list is ordered by Leyenda.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Leyenda";
            }
        }
    }
}
