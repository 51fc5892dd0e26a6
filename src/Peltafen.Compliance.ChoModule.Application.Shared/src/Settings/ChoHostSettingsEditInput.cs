/*
 * Host settings input in which all three members are Required, so a null endpoint or style object
 * fails validation.
 */
using System.ComponentModel.DataAnnotations;
using Peltafen.Compliance.SettingsModels;

namespace Peltafen.Compliance.ChoModule.Settings
{
    public class ChoHostSettingsEditInput
    {
        [Required]
        public ExternalServiceEndpoint CheckOneEndpointSettings { get; set; }

        [Required]
        public ExternalServiceEndpoint RiesgoOnlineEndpointSettings { get; set; }

        [Required]
        public ChoStyleSettings PanelStyleSetting { get; set; }
    }
}
