/*
 * Enum with two values choosing whether an action falls after or before a date.
 */
namespace Peltafen.Compliance.Alerts
{
    public enum ActionTime
    {
        AfterDate,
        BeforeDate
    }
}
