using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// A row of the tenant's own sources list.
    /// </summary>
    public class ClientSourceListOutput : EntityDto
    {
        public string Name { get; set; }

        public string Caption { get; set; }

        public bool IsEnabled { get; set; }

        public string Description { get; set; }
    }
}
