namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Selects the capture configuration to edit; Id 0 asks for a new one.
    /// </summary>
    public class SosCaptureConfigurationInputDto
    {
        public long Id { get; set; }
    }
}
