/*
 * List input for workflow definitions: Normalize sorts by Name when no sorting is given and trims
 * Filter, leaving a null filter null.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Workflows
{
    public class WorkflowDefinitionListInput : PagedAndSortedInputDto, IShouldNormalize
    {
        public string Filter { get; set; }

        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "Name";
            }

            Filter = Filter?.Trim();
        }
    }
}
