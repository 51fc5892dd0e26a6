/*
 * Enum with four options: never skip a person, or skip if already alerted within 90 days, a month
 * or a year.
 */
namespace Peltafen.Compliance.Alerts
{
    public enum PersonSkipOption
    {
        Never,
        IfAlreadyAlertedIn90Days,
        IfAlreadyAlertedInMonth,
        IfAlreadyAlertedInYear
    }
}
