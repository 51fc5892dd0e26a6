namespace Peltafen.Compliance.LdiModule.Settings
{
    /// <summary>
    /// The sources search settings as the Ldi API's Evaluate sees them for one tenant.
    /// </summary>
    public class LdiApiSearchSettings : ElasticSeachSettings
    {
        /// <summary>
        /// The tenant has the features Ldi.SaaSApi and Ldi.SaaSApi.Compliance, and the search
        /// endpoint and index are set.
        /// </summary>
        public bool Enabled { get; set; }
    }
}
