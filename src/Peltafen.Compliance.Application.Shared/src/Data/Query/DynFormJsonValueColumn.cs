/*
 * Adds a Path string to a column; the full constructor forwards every other argument to the base
 * Column constructor.
 */
namespace Peltafen.Compliance.Data.Query
{
    public class DynFormJsonValueColumn : Column
    {
        public DynFormJsonValueColumn()
        {
        }

        public DynFormJsonValueColumn(string name, string columnName, string path, DatabaseObject databaseObject = null, DataType type = DataType.NText, bool isNullable = false)
            : base(name, columnName, databaseObject, type, isNullable)
        {
            // Path is stored as given; null or empty is kept.
            Path = path;
        }

        public string Path { get; set; }
    }
}
