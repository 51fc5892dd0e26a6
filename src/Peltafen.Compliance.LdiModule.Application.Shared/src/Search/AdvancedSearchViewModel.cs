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

        /// <summary>
        /// The tenant's on-line searches of the current month.
        /// </summary>
        public int OnLineSearchUsageCount { get; set; }

        /// <summary>
        /// Groups of names the search takes as the same name.
        /// </summary>
        public List<string[]> NameSynonyms { get; set; }

        /// <summary>
        /// The search modes (name or document, name and document).
        /// </summary>
        public List<Abp.Application.Services.Dto.ComboboxItemDto> Modes { get; set; }

        public string DefaultSource { get; set; }
    }
}
