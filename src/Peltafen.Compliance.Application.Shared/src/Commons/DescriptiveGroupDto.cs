using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Commons
{
    /// <summary>
    /// A group of descriptive tables; Name is the feature that enables the group, Group its
    /// label, and each table's Value its partition key.
    /// </summary>
    public class DescriptiveGroupDto
    {
        public string Name { get; set; }

        public string Group { get; set; }

        public NameValueDto[] Tables { get; set; }
    }
}
