using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// An entry of a descriptive table.
    /// </summary>
    public class DescriptiveDto : EntityDto<long>
    {
        public string Description { get; set; }
    }
}
