using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Pyc.Application.Shared.Dto
{
    /// <summary>
    /// Lists the chapters of a group, sorted and paged.
    /// </summary>
    public class FindChaptersInputDto : PagedAndSortedInputDto
    {
        public long pycGroupId { get; set; }
    }
}
