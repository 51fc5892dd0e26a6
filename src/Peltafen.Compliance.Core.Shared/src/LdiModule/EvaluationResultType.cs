namespace Peltafen.Compliance.LdiModule
{
    /// <summary>
    /// Values are explicit, so the numbers stay fixed when members are reordered.
    /// </summary>
    public enum EvaluationResultType
    {
        NotEvaluated = 0,
        Negative = 1,
        Positive = 2,

        // Other names the Ldi application uses for the same results ("Si": the analyst cleared
        // the match, "No": the analyst confirmed it).
        Undefined = NotEvaluated,
        None = NotEvaluated,
        NotSet = NotEvaluated,
        Pending = NotEvaluated,
        MatchNotEvaluated = NotEvaluated,
        NotMatch = Negative,
        NegativeResult = Negative,
        EvaluatedNegative = Negative,
        Si = Negative,
        MatchEvaluated = Positive,
        EvaluatedPositive = Positive,
        No = Positive
    }
}
