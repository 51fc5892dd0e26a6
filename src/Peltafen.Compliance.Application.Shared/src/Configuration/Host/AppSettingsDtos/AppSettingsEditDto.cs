namespace Peltafen.Compliance.Configuration.Host.AppSettingsDtos
{
    /// <summary>
    /// Host application settings, grouped by module.
    /// </summary>
    public class AppSettingsEditDto
    {
        public AgentModuleSettingsEditDto AgentModule { get; set; }

        public DataModuleSettingsEditDto DataModule { get; set; }

        public ZohoEditorSettingsEditDto ZohoEditor { get; set; }
    }
}
