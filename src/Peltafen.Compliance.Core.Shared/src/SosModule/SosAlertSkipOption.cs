namespace Peltafen.Compliance.SosModule
{
    /// <summary>
    /// When a person already alerted is skipped; stored by name (at most 32 characters).
    /// </summary>
    public enum SosAlertSkipOption
    {
        Nothing = 0,
        IfAlreadyAlertedIn90Days = 1,
        IfAlreadyAlertedInMonth = 2,
        IfAlreadyAlertedInYear = 3
    }
}
