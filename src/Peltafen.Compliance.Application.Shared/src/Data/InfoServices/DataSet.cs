/*
 * Holds a data set's naming (name, display name, service name) and its columns. The Columns getter
 * creates an empty collection on first read, so it never returns null.
 */
namespace Peltafen.Compliance.Data.InfoServices
{
    /// <summary>
    /// An data set represents information retrieved from an Info Service.
    /// </summary>
    public class DataSet
    {
        private DataSetColumnCollection _columns;

        public DataSet()
        {
        }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string ServiceName { get; set; }

        public DataSetColumnCollection Columns
        {
            get
            {
                // Assigning null through the setter is undone here: the next read replaces it with
                // a new empty collection.
                if (_columns == null)
                    _columns = new DataSetColumnCollection();
                return _columns;
            }
            set { _columns = value; }
        }
    }
}
