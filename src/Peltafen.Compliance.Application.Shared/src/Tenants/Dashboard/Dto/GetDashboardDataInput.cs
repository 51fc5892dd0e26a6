/*
 * Input for dashboard data, naming the period the sales summary covers.
 */
namespace Peltafen.Compliance.Tenants.Dashboard.Dto
{
    public class GetDashboardDataInput
    {
        public SalesSummaryDatePeriod SalesSummaryDatePeriod { get; set; }
    }
}
