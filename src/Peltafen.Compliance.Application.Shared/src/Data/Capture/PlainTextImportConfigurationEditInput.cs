using Peltafen.Compliance.Agent;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// A plain text import configuration as edited: its file layout and its schedule.
    /// </summary>
    public class PlainTextImportConfigurationEditInput
    {
        public long? Id { get; set; }

        public string Name { get; set; }

        public OriginKind OriginKind { get; set; }

        public string RepositoryName { get; set; }

        public string SourceFileName { get; set; }

        public PlainTextImportConfiguration ImportConfiguration { get; set; }

        public ScheduleBase Schedule { get; set; }

        public string PreviewData { get; set; }
    }
}
