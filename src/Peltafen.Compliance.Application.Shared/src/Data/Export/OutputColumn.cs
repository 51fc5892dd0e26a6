/*
 * One exported column: the source column name, the header to write and an optional output format.
 */
namespace Peltafen.Compliance.Data.Export
{
    public class OutputColumn
    {
        public OutputColumn()
        { }

        /// <summary>
        /// OutputFormat stays null unless it is passed.
        /// </summary>
        public OutputColumn(string columnName, string columnHeader, string outputFormat = null)
        {
            ColumnName = columnName;
            ColumnHeader = columnHeader;
            OutputFormat = outputFormat;
        }

        public string ColumnName { get; set; }

        public string ColumnHeader { get; set; }

        public string OutputFormat { get; set; }
    }
}
