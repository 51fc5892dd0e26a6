using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists workflows; Filter matches the process.
    /// </summary>
    public class WorkflowListInput : PagedSortedAndFilteredInputDto
    {
    }
}
