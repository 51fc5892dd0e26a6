/*
 * Describes a searchable source with name, display caption, description, logo URL and enabled
 * flag; KindId holds the kind's key and Kind can carry the full kind object.
 */
using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule
{
    public class HostSourceDto : EntityDto
    {
        public string Name { get; set; }

        public int KindId { get; set; }

        public HostSourceKindDto Kind { get; set; }

        public string Caption { get; set; }

        public string Description { get; set; }

        public string LogoUrl { get; set; }

        public bool IsEnabled { get; set; }
    }
}
