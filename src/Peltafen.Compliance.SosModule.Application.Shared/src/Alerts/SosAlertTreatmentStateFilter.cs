namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Treatment-state filter of the alert list; All (0, the default) applies no restriction.
    /// </summary>
    public enum SosAlertTreatmentStateFilter
    {
        All = 0,
        Pending = 1,
        Treated = 2,
        InProgress = 3,
        ForcedClosure = 4,
        Noncompliance = 5,
        NoncomplianceAlert = 6
    }
}
