using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Grids.Dto
{
    /// <summary>
    /// Filters of a grid's saved settings; on the first load a default setting is created when
    /// the user has none.
    /// </summary>
    public class GridConfigListFilterDto : PagedAndSortedInputDto
    {
        public string FilterText { get; set; }

        public string GridID { get; set; }

        public bool firstLoad { get; set; }
    }
}
