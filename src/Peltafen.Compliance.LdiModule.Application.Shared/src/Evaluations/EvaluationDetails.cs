namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// The evaluations chained to the requested one, newest first, followed by a few earlier ones.
    /// </summary>
    public class EvaluationDetails
    {
        public EvaluationDto[] Evaluations { get; set; }
    }
}
