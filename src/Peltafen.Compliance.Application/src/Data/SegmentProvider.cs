/*
 * Gives segment providers a shared base. Subclasses supply a caption and lookups of one segment by
 * name, or of all segments, for a nullable tenant id. The feature, localization and setting
 * services are assigned through public properties rather than a constructor.
 */
using Abp.Application.Features;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Localization;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Peltafen.Compliance.Data.Segments;

namespace Peltafen.Compliance.Data
{
    public abstract class SegmentProvider : ISegmentProvider
    {
        public abstract string Caption { get; }
        public IFeatureChecker FeatureChecker { get; set; }
        public ILocalizationManager LocalizationManager { get; set; }
        public ISettingManager SettingManager { get; set; }
        public string LocalizationSourceName { get; set; } = "Compliance";

        public abstract Task<Segment> GetSegmentAsync(int? tenantId, string name);

        public abstract Task<IEnumerable<Segment>> GetSegmentsAsync(int? tenantId);

        /// <summary>
        /// Reads from the "Compliance" source unless LocalizationSourceName is changed, and needs
        /// LocalizationManager assigned before the first call.
        /// </summary>
        protected string L(string name) => this.LocalizationManager.GetString(this.LocalizationSourceName, name);
    }
}
