namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// A search configuration to create (no Id) or edit; the service checks name and factors.
    /// </summary>
    public class SearchConfigurationEditInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public bool RequireNameAndDocument { get; set; }

        public HostSourceDto[] Sources { get; set; }

        public HostBulletinsSearchConfigurationDto BulletinsSearchConfig { get; set; }
    }
}
