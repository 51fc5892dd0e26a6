/*
 * A named search configuration, possibly the default, bundling the source-search and
 * bulletin-search settings under one long Id.
 */
namespace Peltafen.Compliance.LdiModule
{
    public class SearchConfigurationOption
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public bool IsDefault { get; set; }

        public HostSourceSearchConfigurationDto SourcesSearchConfiguration { get; set; }

        public HostBulletinsSearchConfigurationDto BulletinsSearchConfiguration { get; set; }
    }
}
