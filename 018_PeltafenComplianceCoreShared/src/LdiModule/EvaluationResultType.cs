namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Values are explicit, so the numbers stay fixed when members are reordered.
    /// </summary>
    public enum EvaluationResultType
    {
        NotEvaluated = 0,
        Negative = 1,
        Positive = 2
    }
}
