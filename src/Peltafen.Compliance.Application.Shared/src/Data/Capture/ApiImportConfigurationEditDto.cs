/*
 * Pairs an import configuration edit input with the repositories offered for it. Repositories
 * starts as an empty array rather than null.
 */
using System;

namespace Peltafen.Compliance.Data.Capture
{
    public class ApiImportConfigurationEditDto
    {
        public ApiImportConfigurationEditInput Item { get; set; }

        public Peltafen.Compliance.Data.Repository[] Repositories { get; set; } = Array.Empty<Repository>();
    }
}
