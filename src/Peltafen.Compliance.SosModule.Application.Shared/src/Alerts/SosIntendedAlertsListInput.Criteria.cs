namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// The category and subcategory the alert criteria are filtered by (none when null).
    /// </summary>
    public partial class SosIntendedAlertsListInput
    {
        public long? CategoryId { get; set; }
        public long? SubcategoryId { get; set; }
    }
}
