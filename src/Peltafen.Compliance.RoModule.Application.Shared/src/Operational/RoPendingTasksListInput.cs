/*
 * Paged, sorted and text-filtered query for pending tasks. Two added options select whose tasks
 * and which pending kind to include.
 */
using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.RoModule.Operational
{
    public class RoPendingTasksListInput : PagedSortedAndFilteredInputDto, IShouldNormalize
    {
        /// <summary>
        /// Takes the value AssignedToUserOnly when the request leaves this option out.
        /// </summary>
        public UserFilterOptions UserFilterOption { get; set; } = UserFilterOptions.AssignedToUserOnly;
        public PendingElementFilterOptions PendingFilterOption { get; set; }

        public void Normalize()
        {
            // Filter is inherited from PagedSortedAndFilteredInputDto. It is trimmed, or set to
            // null when IsPresent is false.
            Filter = Filter.IsPresent() ? Filter.Trim() : null;
        }
    }
}
