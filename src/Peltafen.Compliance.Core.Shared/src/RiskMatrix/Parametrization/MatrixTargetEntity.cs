namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// Kind of entity a risk matrix evaluates.
    /// </summary>
    public enum MatrixTargetEntity
    {
        Customer = 0,
        Supplier = 1
    }
}
