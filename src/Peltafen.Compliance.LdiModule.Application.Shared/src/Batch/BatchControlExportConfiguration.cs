/*
 * Export settings for batch results, adding three switches to the shared ExportConfigurationBase
 * options.
 */
using Peltafen.Compliance.Data.Export;

namespace Peltafen.Compliance.LdiModule.Batch
{
    public class BatchControlExportConfiguration : ExportConfigurationBase
    {
        public bool EvaluationOnly { get; set; }

        public bool EvaluationsWithMatchesOnly { get; set; }

        public bool ExportAllPeople { get; set; }
    }
}
