/*
 * Starts at 1, so 0, which is the default value, names no interval.
 */
namespace Peltafen.Compliance.MultiTenancy.HostDashboard.Dto
{
    public enum ChartDateInterval
    {
        Daily = 1,
        Weekly,
        Monthly
    }
}
