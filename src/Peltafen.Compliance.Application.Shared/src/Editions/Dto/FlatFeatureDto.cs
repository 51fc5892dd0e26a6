namespace Peltafen.Compliance.Editions.Dto
{
    /// <summary>
    /// A feature as listed for editing a tenant's or an edition's features.
    /// </summary>
    public class FlatFeatureDto
    {
        public string ParentName { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string DefaultValue { get; set; }

        public FeatureInputTypeDto InputType { get; set; }
    }
}
