namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Asks for the evaluation history of one identification; name and document head the report.
    /// </summary>
    public class EvaluationHistoryInput
    {
        public string Identification { get; set; }

        public string Nombre { get; set; }

        public string Documento { get; set; }
    }
}
