namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// Period of data a concept is evaluated over.
    /// </summary>
    public enum ConceptEvaluationMode
    {
        Historic = 0,
        CurrentYear = 1,
        PreviousYear = 2,
        CurrentMonth = 3,
        PreviousMonth = 4,
        CurrentQuarter = 5,
        PreviousQuarter = 6,
        Last30Days = 7,
        Last60Days = 8,
        Last90Days = 9
    }
}
