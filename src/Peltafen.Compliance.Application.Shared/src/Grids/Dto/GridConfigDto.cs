using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Grids.Dto
{
    /// <summary>
    /// A saved grid setting; CreatedBy is the creator's full name.
    /// </summary>
    public class GridConfigDto : EntityDto<long>
    {
        public string GridID { get; set; }

        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        public string ColumnsState { get; set; }

        public string CreatedBy { get; set; }
    }
}
