using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// A tenant's named search configuration, with its sources and bulletin settings read back
    /// from their stored JSON.
    /// </summary>
    public class SearchConfigurationDto : EntityDto<long>
    {
        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public bool RequireNameAndDocument { get; set; }

        public HostSourceDto[] Sources { get; set; }

        public HostBulletinsSearchConfigurationDto BulletinsSearchConfig { get; set; }
    }
}
