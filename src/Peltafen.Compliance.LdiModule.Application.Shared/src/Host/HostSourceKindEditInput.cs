namespace Peltafen.Compliance.LdiModule.Host
{
    /// <summary>
    /// A source kind to create (no Id) or edit; the service checks code and legend.
    /// </summary>
    public class HostSourceKindEditInput
    {
        public int? Id { get; set; }

        public string Code { get; set; }

        public string Legend { get; set; }
    }
}
