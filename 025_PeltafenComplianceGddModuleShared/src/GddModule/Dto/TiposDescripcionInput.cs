using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule.Dto
{
    /// <summary>
    /// Lists the tenant's description types; Filter matches the title.
    /// </summary>
    public class TiposDescripcionInput : PagedSortedAndFilteredInputDto
    {
    }
}
