namespace Peltafen.Compliance.Editions.Dto
{
    /// <summary>
    /// A feature as listed for editing a tenant's or an edition's features.
    /// </summary>
    public class FlatFeatureDto
    {
        public string DisplayName { get; set; }
    }
}
