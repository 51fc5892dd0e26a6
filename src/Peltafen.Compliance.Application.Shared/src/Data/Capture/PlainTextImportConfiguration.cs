using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Layout of a plain text file to import: its format, encoding, first row, separators (for
    /// delimited files) and where each repository column is read from.
    /// </summary>
    public class PlainTextImportConfiguration
    {
        private PlainTextColumnMappingCollection _columnMappings;

        public PlainTextFormat Format { get; set; }

        public EncodingKind Encoding { get; set; }

        /// <summary>
        /// First line to import.
        /// </summary>
        public long FromRow { get; set; }

        public bool TabSeparator { get; set; }

        public bool CommaSeparator { get; set; }

        public bool PipeSeparator { get; set; }

        public bool SemicolonSeparator { get; set; }

        /// <summary>
        /// Further separator characters, each one a separator of its own.
        /// </summary>
        public string OtherSeparator { get; set; }

        public PlainTextColumnMappingCollection ColumnMappings
        {
            get => _columnMappings ?? (_columnMappings = new PlainTextColumnMappingCollection());
            set => _columnMappings = value;
        }
    }

    /// <summary>
    /// Where a repository column is read from in each line, with alternate places tried when
    /// the first gives nothing.
    /// </summary>
    public class PlainTextColumnMapping : ColumnMapping
    {
        private PlainTextOriginPositionCollection _alternatedOrigins;

        public PlainTextOriginPosition Origin { get; set; }

        public PlainTextOriginPositionCollection AlternatedOrigins
        {
            get => _alternatedOrigins ?? (_alternatedOrigins = new PlainTextOriginPositionCollection());
            set => _alternatedOrigins = value;
        }
    }

    public class PlainTextColumnMappingCollection : Collection<PlainTextColumnMapping>
    {
    }

    /// <summary>
    /// A place in a line: From and Length (zero-based) in fixed-length files, Index (the field's
    /// position) in delimited files.
    /// </summary>
    public class PlainTextOriginPosition
    {
        public int From { get; set; }

        public int Length { get; set; }

        public int Index { get; set; }
    }

    public class PlainTextOriginPositionCollection : Collection<PlainTextOriginPosition>
    {
    }
}
