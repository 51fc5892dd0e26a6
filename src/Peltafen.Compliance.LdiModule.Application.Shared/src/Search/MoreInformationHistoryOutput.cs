/*
 * Returns a status message together with the list of history entries found.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.LdiModule.Search
{
    public class MoreInformationHistoryOutput
    {
        public string Message { get; set; }

        public List<MoreInformationHistoryDto> History { get; set; }
    }
}
