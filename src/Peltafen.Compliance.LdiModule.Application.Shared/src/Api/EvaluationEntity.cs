namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// One person of an <see cref="EvaluationRequest"/>'s Entities: the identification its evaluations
    /// are chained by, and the terms searched.
    /// </summary>
    public class EvaluationEntity
    {
        public string Identification { get; set; }

        public string Nombre { get; set; }

        public string Documento { get; set; }

        public string IdTributaria { get; set; }
    }
}
