namespace Peltafen.Compliance.LdiModule.Configuration
{
    /// <summary>
    /// A tenant's own source, to create (no Id) or edit.
    /// </summary>
    public class ClientSourceEditInput
    {
        public int? Id { get; set; }

        public string Name { get; set; }

        public string Caption { get; set; }

        public bool IsEnabled { get; set; }

        public string Description { get; set; }
    }
}
