/*
 * Internal property bag holding a host string, an API import configuration, a repository, that
 * repository's column options and a JSON string; it has no logic.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.Capture
{
    internal class ImportConfigurationApiDocumentaionBuilderModel
    {
        public string Host { get; set; }
        public ImportConfigurationApi Configuration { get; set; }
        public Repository Repository { get; set; }
        public IEnumerable<RepositoryColumnOptions> RepositoryColumnsOptions { get; set; }
        public string Json { get; set; }
    }
}
