/*
 * Carries the dashboard's daily sales as one integer per entry.
 */
namespace Peltafen.Compliance.Tenants.Dashboard.Dto
{
    public class GetDailySalesOutput
    {
        public int[] DailySales { get; set; }
    }
}
