namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// A host source to create (no Id) or edit; the service checks name, caption and kind.
    /// </summary>
    public class HostSourceEditInput
    {
        public int? Id { get; set; }

        public string Name { get; set; }

        public int KindId { get; set; }

        public string Caption { get; set; }

        public bool IsEnabled { get; set; }

        public string Description { get; set; }

        public string RequiredFeature { get; set; }

        public string LogoUrl { get; set; }
    }
}
