namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// Public API request to evaluate one person under a named configuration.
    /// </summary>
    public class EvaluationRequest
    {
        public string Identification { get; set; }

        public string Nombre { get; set; }

        public string Documento { get; set; }

        public string IdTributaria { get; set; }

        public string ConfigurationName { get; set; }
    }
}
