using System.Collections.Generic;
using Peltafen.Compliance.LdiModule;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Option lists used to fill the advanced search screen.
    /// </summary>
    public class AdvancedSearchViewModel
    {
        public List<SearchConfigurationOption> Configurations { get; set; }

        public List<HostBulletinsCountryDto> BulletinsCountries { get; set; }

        public List<HostBulletinsCountryRegionDto> BulletinsCountryRegions { get; set; }

        public List<HostBulletinsTermDto> BulletinsTerms { get; set; }

        public List<HostSourceDto> Sources { get; set; }
    }
}
