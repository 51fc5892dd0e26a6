/*
 * Sales summary period enum numbered from 1, so the default value 0 names no member.
 */
namespace Peltafen.Compliance.Tenants.Dashboard.Dto
{
    public enum SalesSummaryDatePeriod
    {
        Daily = 1,

        Weekly = 2,

        Monthly = 3
    }
}
