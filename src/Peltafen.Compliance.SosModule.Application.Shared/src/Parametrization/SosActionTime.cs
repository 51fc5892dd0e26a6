namespace Peltafen.Compliance.SosModule.Parametrization
{
    /// <summary>
    /// Whether a missed-audit action is taken before or after the alert's expiration date.
    /// </summary>
    public enum SosActionTime
    {
        After = 0,
        Before = 1
    }
}
