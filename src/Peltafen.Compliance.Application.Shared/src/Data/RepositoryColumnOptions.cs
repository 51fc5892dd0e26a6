namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents an object that returns data for the repository column options.
    /// </summary>
    public class RepositoryColumnOptions
    {
        /// <summary>
        /// Backing field, created on first read.
        /// </summary>
        private RepositoryColumnOptionCollection _options;

        /// <summary>
        /// Gets or sets the name of the column.
        /// </summary>
        public string ColumnName { get; set; }

        /// <summary>
        /// Gets or sets the options for the column.
        /// </summary>
        public RepositoryColumnOptionCollection Options
        {
            get
            {
                // Never returns null; an empty collection is created on first read.
                if (_options == null) _options = new RepositoryColumnOptionCollection();
                return _options;
            }
            set
            {
                _options = value;
            }
        }
    }
}
