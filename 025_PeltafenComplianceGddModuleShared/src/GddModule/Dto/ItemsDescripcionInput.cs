using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule.Dto
{
    /// <summary>
    /// Lists the items of one description type; Filter matches the legend or the abbreviation.
    /// </summary>
    public class ItemsDescripcionInput : PagedSortedAndFilteredInputDto
    {
        public int TipoDescripcionId { get; set; }
    }
}
