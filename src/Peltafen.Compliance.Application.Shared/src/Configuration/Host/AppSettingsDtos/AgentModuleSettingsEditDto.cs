/*
 * Holds the agent module's log directory as an editable host setting.
 */
namespace Peltafen.Compliance.Configuration.Host.AppSettingsDtos
{
    public class AgentModuleSettingsEditDto
    {
        public string LogDirectory { get; set; }
    }
}
