/*
 * Result of an info service: a header over a list of tables. Tables is created empty on first
 * read, so it is never null when read.
 */
using System.Collections.Generic;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class InfoServiceResultSet
    {
        private List<InfoServiceTableResult> _tables;

        public string Header { get; set; }

        public List<InfoServiceTableResult> Tables
        {
            get
            {
                return _tables ?? (_tables = new List<InfoServiceTableResult>());
            }

            set
            {
                _tables = value;
            }
        }
    }
}
