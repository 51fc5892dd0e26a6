/*
 * Carries the new name, sharing flag and column state of a saved grid setting, keyed by its id.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Grids.Dto
{
    public class GridConfigUpdateDto : EntityDto<long>
    {
        public string GridID { get; set; }

        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        public string ColumnsState { get; set; }
    }
}
