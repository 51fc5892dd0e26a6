using System.Collections.Generic;

namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// What the search configuration editor needs: the configuration (null for a new one), the
    /// tenant's premium features and the sources and bulletin countries it may choose from.
    /// </summary>
    public class SearchConfigurationEditSettings
    {
        public SearchConfigurationEditInput SearchConfiguration { get; set; }

        public LdiPremiumFeatures Features { get; set; }

        public List<HostSourceDto> AvailableSources { get; set; }

        public List<HostBulletinsCountryDto> AvailableBulletinsCountries { get; set; }
    }
}
