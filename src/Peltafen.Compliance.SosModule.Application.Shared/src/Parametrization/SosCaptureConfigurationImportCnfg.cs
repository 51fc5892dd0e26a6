namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Links an import configuration to the kind of entity it loads.
    /// </summary>
    public class SosCaptureConfigurationImportCnfg
    {
        public SosCaptureEntityKind EntityKind { get; set; }

        public long ImportConfigurationId { get; set; }

        /// <summary>
        /// Where the import reads from (for a database, its qualified name, e.g. "Sos.PersonAccount.ClientesDb").
        /// </summary>
        public string DataSource { get; set; }
    }
}
