using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// A row of the host sources list, with its kind.
    /// </summary>
    public class HostSourceListOutput : EntityDto
    {
        public string Name { get; set; }

        public int KindId { get; set; }

        public HostSourceKindDto Kind { get; set; }

        public string Caption { get; set; }

        public bool IsEnabled { get; set; }

        public string Description { get; set; }

        public string RequiredFeature { get; set; }

        public string LogoUrl { get; set; }
    }
}
