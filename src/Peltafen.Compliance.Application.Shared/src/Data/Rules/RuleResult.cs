using System.Collections.ObjectModel;
using Peltafen.Compliance.Data.Query;

namespace Peltafen.Compliance.Data.Rules
{
    /// <summary>
    /// Outcome of evaluating one rule: whether it matched, the count, column labels and the
    /// matching records.
    /// </summary>
    public class RuleResult
    {
        private Collection<string> _columnLabels;
        private Collection<RuleResultRecord> _records;

        /// <summary>
        /// Gets or sets the info service name.
        /// </summary>
        public string InfoServiceName { get; set; }

        /// <summary>
        /// Gets or sets the data set name.
        /// </summary>
        public string DataSetName { get; set; }

        /// <summary>
        /// Gets or sets the data set display name.
        /// </summary>
        public string DataSetDisplayName { get; set; }

        /// <summary>
        /// Gets or sets a boolean value indicating whether the rule matched or not.
        /// </summary>
        public bool IsMatch { get; set; }

        /// <summary>
        /// Gets or sets the count.
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// Gets or sets the origin operation.
        /// </summary>
        public string OriginOperation { get; set; }

        /// <summary>
        /// Gets the ColumnLabels.
        /// </summary>
        public Collection<string> ColumnLabels
        {
            get
            {
                // Lazily created so an empty result never exposes a null list; assigning null
                // resets it.
                if (_columnLabels == null)
                    _columnLabels = new Collection<string>();
                return _columnLabels;
            }
            set { _columnLabels = value; }
        }

        /// <summary>
        /// Gets the Records.
        /// </summary>
        public Collection<RuleResultRecord> Records
        {
            get
            {
                // Same lazy creation as ColumnLabels.
                if (_records == null)
                    _records = new Collection<RuleResultRecord>();
                return _records;
            }
            set { _records = value; }
        }
    }
}
