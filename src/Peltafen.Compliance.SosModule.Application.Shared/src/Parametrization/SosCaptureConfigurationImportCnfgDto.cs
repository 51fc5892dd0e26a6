/*
 * Adds the import configuration's name to the base import entry, so lists can show it.
 */
namespace Peltafen.Compliance.SosModule.Parametrization
{
    public class SosCaptureConfigurationImportCnfgDto : SosCaptureConfigurationImportCnfg
    {
        public string ImportConfigurationName { get; set; }
    }
}
