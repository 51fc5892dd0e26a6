namespace Peltafen.Compliance.RiskMatrix
{
    /// <summary>
    /// The five risk levels an assessment gives (its Igr), labelled "Lbl.RiskLevel.{value}" in the
    /// "Globals" source.
    /// </summary>
    public enum RiskLevel
    {
        VeryLow = 1,
        Low = 2,
        Medium = 3,
        High = 4,
        VeryHigh = 5
    }
}
