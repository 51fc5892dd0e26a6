using Abp.Runtime.Validation;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Lists the chapters of a group, sorted and paged.
    /// </summary>
    public class FindChaptersInputDto : PagedAndSortedInputDto, IShouldNormalize
    {
        public long pycGroupId { get; set; }

        public void Normalize()
        {
            // With no sort given, the list is ordered by ChapterSequence.
            if (string.IsNullOrWhiteSpace(Sorting))
            {
                Sorting = "ChapterSequence";
            }
        }
    }
}
