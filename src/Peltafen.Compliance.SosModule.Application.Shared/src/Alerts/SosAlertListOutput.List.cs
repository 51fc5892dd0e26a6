namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The alert list's page (SosAlert/GetAlertsForList): the rows and the count of every alert
    /// that matches the filters.
    /// </summary>
    public partial class SosAlertListOutput
    {
        public SosAlertListOutput()
        {
        }

        public SosAlertListOutput(int totalCount, SosAlertListDto[] items)
        {
            TotalCount = totalCount;
            Items = items;
        }

        public int TotalCount { get; set; }
        public SosAlertListDto[] Items { get; set; }
    }
}
