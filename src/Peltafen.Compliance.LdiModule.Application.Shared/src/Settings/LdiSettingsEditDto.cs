/*
 * Settings edit form for the module: endpoints for bulletin search, tax information and an
 * optional more-information lookup, plus the search-index settings for sources; only
 * MoreInfoSearchSettings is not required.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.LdiModule.Settings
{
    public class LdiSettingsEditDto
    {
        [Required]
        public ExternalServiceEndpoint BulletinsSearchSettings { get; set; }

        [Required]
        public ExternalServiceEndpoint InformacionFiscalSettings { get; set; }

        public ExternalServiceEndpoint MoreInfoSearchSettings { get; set; }

        [Required]
        public ElasticSeachSettings SourcesSearchSettings { get; set; }
    }
}
