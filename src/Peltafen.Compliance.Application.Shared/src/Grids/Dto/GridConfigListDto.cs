using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Grids.Dto
{
    /// <summary>
    /// A saved grid setting as listed; CreatedBy is the creator's full name.
    /// </summary>
    public class GridConfigListDto : EntityDto<long>
    {
        public string GridID { get; set; }

        public string GridConfigName { get; set; }

        public bool Shared { get; set; }

        public string CreatedBy { get; set; }
    }
}
