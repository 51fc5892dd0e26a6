using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Lists workflows; Filter matches the process.
    /// </summary>
    public class WorkflowListInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        public void Normalize()
        {
            // With no sort given, the list is ordered by Proceso.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Proceso";
            }
        }
    }
}
