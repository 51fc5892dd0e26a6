/*
 * Holds the editor service's base URL and key as host settings.
 */
namespace Peltafen.Compliance.Configuration.Host.AppSettingsDtos
{
    public class ZohoEditorSettingsEditDto
    {
        public string ZohoEditorBaseUrl { get; set; }

        public string ZohoEditorKey { get; set; }
    }
}
