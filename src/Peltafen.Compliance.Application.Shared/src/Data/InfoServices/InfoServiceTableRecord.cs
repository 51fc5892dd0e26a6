/*
 * One row of an info service table: its cell strings and a relative route. Columns is created
 * empty on first read.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.InfoServices
{
    public class InfoServiceTableRecord
    {
        private Collection<string> _columns;

        public string RelativeRoute { get; set; }

        public Collection<string> Columns
        {
            get { return _columns ?? (_columns = new Collection<string>()); }
            set { _columns = value; }
        }
    }
}
