/*
 * Input for saving a named grid configuration, with its columns state as text and a Shared flag.
 */
namespace Peltafen.Compliance.Grids.Dto
{
    public class GridConfigCreateDto
    {
        public string GridID { get; set; }

        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        public string ColumnsState { get; set; }
    }
}
