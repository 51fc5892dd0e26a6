using System;

namespace Peltafen.Compliance.SosModule.Parametrization
{
    public static class SosCaptureConfigurationExtensions
    {
        /// <summary>
        /// The import configurations the capture configuration keeps as JSON; none when empty.
        /// </summary>
        public static SosCaptureConfigurationImportCnfg[] DeserializeImportConfigurations(this SosCaptureConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            return configuration.SerializedImportConfigurations.DeserializeFromJson(Array.Empty<SosCaptureConfigurationImportCnfg>());
        }
    }
}
