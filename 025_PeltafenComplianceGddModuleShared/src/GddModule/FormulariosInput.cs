using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists forms; Filter matches the name.
    /// </summary>
    public class FormulariosInput : PagedSortedAndFilteredInputDto
    {
    }
}
