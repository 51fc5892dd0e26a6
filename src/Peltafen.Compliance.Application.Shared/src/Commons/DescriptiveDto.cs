using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// An entry of a descriptive table (the table is its PartitionKey), with its risk level.
    /// </summary>
    public class DescriptiveDto : EntityDto<long>
    {
        public string PartitionKey { get; set; }

        public string Description { get; set; }

        public int RiskLevel { get; set; }
    }
}
