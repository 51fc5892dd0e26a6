/*
 * One table of an info service result: a header, a relative route, column headers and records.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class InfoServiceTableResult
    {
        private Collection<string> _columnHeaders;
        private Collection<InfoServiceTableRecord> _records;

        public string Header { get; set; }

        public string RelativeRoute { get; set; }

        public Collection<string> ColumnHeaders
        {
            // Both collections are created empty on first read, so headers and rows can be added
            // directly without a null check.
            get { return _columnHeaders ?? (_columnHeaders = new Collection<string>()); }
            set { _columnHeaders = value; }
        }

        public Collection<InfoServiceTableRecord> Records
        {
            get { return _records ?? (_records = new Collection<InfoServiceTableRecord>()); }
            set { _records = value; }
        }
    }
}
