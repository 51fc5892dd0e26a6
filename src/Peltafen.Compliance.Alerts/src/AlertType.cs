/*
 * Enum with three alert origins: a rule, manual entry, or a risk level increase.
 */
namespace Peltafen.Compliance.Alerts
{
    public enum AlertType
    {
        Rule,
        Manual,
        RiskLevelIncrease
    }
}
