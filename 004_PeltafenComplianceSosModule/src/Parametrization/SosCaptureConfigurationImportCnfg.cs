namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Links an import configuration to the kind of entity it loads.
    /// </summary>
    public class SosCaptureConfigurationImportCnfg
    {
        public SosCaptureEntityKind EntityKind { get; set; }

        public long ImportConfigurationId { get; set; }
    }
}
