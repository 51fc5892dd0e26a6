using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Configuration;
using Abp.Dependency;

namespace Peltafen.Compliance.LdiModule.Settings
{
    /// <summary>
    /// The sources search settings as the Ldi API's Evaluate sees them for one tenant.
    /// </summary>
    public class LdiApiSearchSettings : ElasticSeachSettings
    {
        /// <summary>
        /// The tenant has the features Ldi.SaaSApi and Ldi.SaaSApi.Compliance, and the search
        /// endpoint and index are set.
        /// </summary>
        public bool Enabled { get; set; }
    }

    /// <summary>
    /// Reads the sources search settings (application settings Ldi.ES.*, cached by the setting
    /// manager) and the tenant's API features (cached by the feature checker).
    /// </summary>
    public class LdiApiSearchSettingsService : ITransientDependency
    {
        private readonly ISettingManager _settingManager;
        private readonly IFeatureChecker _featureChecker;

        public LdiApiSearchSettingsService(ISettingManager settingManager, IFeatureChecker featureChecker)
        {
            _settingManager = settingManager;
            _featureChecker = featureChecker;
        }

        public async Task<LdiApiSearchSettings> CachedSettingsAsync(int tenantId)
        {
            var settings = new LdiApiSearchSettings
            {
                BaseUri = await _settingManager.GetSettingValueForApplicationAsync("Ldi.ES.Endpoint", false),
                UserName = await _settingManager.GetSettingValueForApplicationAsync("Ldi.ES.UserName", false),
                Password = await _settingManager.GetSettingValueForApplicationAsync("Ldi.ES.Password", false),
                IndexName = await _settingManager.GetSettingValueForApplicationAsync("Ldi.ES.IndexName", false)
            };

            settings.Enabled = await _featureChecker.IsEnabledAsync(tenantId, Consts.Features.SaaSApi)
                               && await _featureChecker.IsEnabledAsync(tenantId, Consts.Features.SaaSApiCompliance)
                               && settings.BaseUri.IsPresent()
                               && settings.IndexName.IsPresent();

            return settings;
        }
    }
}
