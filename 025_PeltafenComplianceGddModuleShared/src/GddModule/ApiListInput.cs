using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists API calls; Filter matches the name or the description.
    /// </summary>
    public class ApiListInput : PagedSortedAndFilteredInputDto
    {
    }
}
