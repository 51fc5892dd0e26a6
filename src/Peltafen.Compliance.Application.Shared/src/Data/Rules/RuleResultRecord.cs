/*
 * Holds one result record's identifier and its column values as strings. The identifier is
 * validated and fixed at construction.
 */
using System;
using System.Collections.ObjectModel;
using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.Data.Rules
{
    public class RuleResultRecord
    {
        private Collection<string> _columns;

        public RuleResultRecord(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                throw new ArgumentException("'id' cannot be null or whitespace.", nameof(id));
            }
            // Blank input is rejected first. After that, 256 characters are accepted and 257 or
            // more throw.
            if (id.Length > 256)
            {
                throw new ArgumentException("'id' too long.", nameof(id));
            }
            Id = id;
        }

        /// <summary>
        /// Gets the id.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets or sets the columns.
        /// </summary>
        public Collection<string> Columns
        {
            get
            {
                // A null assigned through the setter is replaced by a new empty collection on the
                // next read.
                if (_columns == null)
                    _columns = new Collection<string>();
                return _columns;
            }
            set { _columns = value; }
        }
    }
}
