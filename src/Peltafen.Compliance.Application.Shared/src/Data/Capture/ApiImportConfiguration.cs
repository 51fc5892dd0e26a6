/*
 * Holds the column mappings of an API import configuration.
 */
namespace Peltafen.Compliance.Data.Capture
{
    public class ApiImportConfiguration
    {
        private ColumnMappingCollection _columnMappings;

        public ColumnMappingCollection ColumnMappings
        {
            get
            {
                // Creates an empty collection on first read, so callers can add mappings without a
                // null check, and a null assignment is replaced on the next read.
                if (_columnMappings == null)
                {
                    _columnMappings = new ColumnMappingCollection();
                }

                return _columnMappings;
            }

            set
            {
                _columnMappings = value;
            }
        }
    }
}
