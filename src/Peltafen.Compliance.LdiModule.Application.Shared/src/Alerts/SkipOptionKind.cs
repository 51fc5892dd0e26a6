namespace Peltafen.Compliance.LdiModule.Alerts
{
    /// <summary>
    /// Window in which a person already alerted is not alerted again; the default (0) never skips.
    /// </summary>
    public enum SkipOptionKind
    {
        NinetyDays = 1,
        SameMonth = 2,
        SameYear = 3
    }
}
