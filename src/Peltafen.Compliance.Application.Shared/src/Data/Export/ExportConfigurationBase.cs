/*
 * Shared export settings: a file type, whether column headers are left out, a separator and the
 * ordered output columns.
 */
namespace Peltafen.Compliance.Data.Export
{
    public class ExportConfigurationBase
    {
        private OutputColumnCollection _columns;

        public ExportFileType FileType { get; set; }

        public bool ExcludeColumnHeaders { get; set; }

        public string Separator { get; set; }

        public OutputColumnCollection Columns
        {
            get
            {
                // Created empty on first read, so columns can be added without a null check.
                if (_columns == null)
                {
                    _columns = new OutputColumnCollection();
                }

                return _columns;
            }

            set
            {
                _columns = value;
            }
        }
    }
}
