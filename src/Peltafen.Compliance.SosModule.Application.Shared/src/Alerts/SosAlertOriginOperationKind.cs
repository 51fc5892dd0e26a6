namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The kind of an alert's origin operation, by the OperationKind names the alert generation
    /// writes.
    /// </summary>
    public enum SosAlertOriginOperationKind
    {
        AlycOperacion,
        BankingOperacion,
        ConcesionariosOperacion,
        CvaOperacion,
        PspOperacion,
        SgrOperacion
    }
}
