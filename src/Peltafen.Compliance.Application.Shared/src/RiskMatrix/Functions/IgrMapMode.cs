namespace Peltafen.Compliance.RiskMatrix.Functions
{
    /// <summary>
    /// How a risk matrix concept function maps its result to a risk level.
    /// </summary>
    public enum IgrMapMode
    {
        Value = 0,
        Unique = 1,
        HigherRisk = 2,
        Future = 3
    }
}
