/*
 * Wraps the parametrization settings as the single section of the module's editable settings.
 */
namespace Peltafen.Compliance.SosModule.Settings
{
    public class SosSettingsEditDto
    {
        public SosParametrizationSettingsEditDto ParametrizationSettings { get; set; }
    }
}
