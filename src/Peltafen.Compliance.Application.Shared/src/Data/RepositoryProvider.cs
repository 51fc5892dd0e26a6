using System.Collections.Generic;
using System.Threading.Tasks;
using Abp.Application.Features;
using Abp.Configuration;
using Abp.Dependency;
using Abp.Localization;
using Peltafen.Compliance.Data.DynamicForms;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents an abstract reporsitory data provider.
    /// </summary>
    public abstract class RepositoryProvider : IRepositoryProvider, ITransientDependency
    {
        /// <summary>
        /// Gets or sets the localization source name.
        /// </summary>
        /// <value>
        /// The localization source name.
        /// </value>
        public string LocalizationSourceName { get; set; } = "Data";

        /// <summary>
        /// Gets the caption (display name) of the data provider.
        /// </summary>
        public abstract string Caption { get; }

        /// <summary>
        /// Gets the dynamic form helpers.
        /// </summary>
        public IDynamicFormHelpers DynamicFormHelpers { get; set; }

        /// <summary>
        /// Gets the feature checker.
        /// </summary>
        /// <value>
        /// The feature checker.
        /// </value>
        public IFeatureChecker FeatureChecker { get; set; }

        /// <summary>
        /// Gets the localization manager.
        /// </summary>
        /// <value>
        /// The localization manager.
        /// </value>
        public ILocalizationManager LocalizationManager { get; set; }

        /// <summary>
        /// Gets the setting manager.
        /// </summary>
        /// <value>
        /// The setting manager.
        /// </value>
        public ISettingManager SettingManager { get; set; }

        /// <summary>
        /// Gets the repository with the specified name.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <param name="name">The name.</param>
        /// <returns>The repository if exists; otherwise, null.</returns>
        public abstract Task<Repository> GetRepositoryAsync(int? tenantId, string name);

        /// <summary>
        /// Gets all the repositories.
        /// </summary>
        /// <param name="tenantId">The tenant identifier.</param>
        /// <returns>
        /// A sequence of repositories.
        /// </returns>
        public abstract Task<IEnumerable<Repository>> GetRepositoriesAsync(int? tenantId);

        /// <summary>
        /// Localizes the specified text in the provider's local resource.
        /// </summary>
        /// <param name="name">The name of the resource.</param>
        /// <returns>
        /// Localized text.
        /// </returns>
        protected string L(string name)
        {
            // Looks text up in LocalizationSourceName, which defaults to "Data";
            // LocalizationManager is property-injected and must be set before this is called.
            return LocalizationManager.GetString(LocalizationSourceName, name);
        }
    }
}
