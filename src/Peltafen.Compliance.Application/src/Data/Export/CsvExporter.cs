/*
 * Turns a sequence of data-model rows into the bytes of a delimited text file, using the columns,
 * separator and header setting of an export configuration. Export checks its arguments and creates
 * one UTF-8 writer over an in-memory stream. It passes that writer first to AddHeaders (unless
 * headers are excluded) and then to AddRows, and returns the buffered bytes. Decimals and dates
 * are formatted with the column's OutputFormat, integers are written as Int64, and any other value
 * goes through Convert.ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Peltafen.Compliance.Data.Export
{
    public class CsvExporter
    {
        /// <summary>
        /// Writes the ColumnHeader of each configured column in configuration order and then ends
        /// the line, so the header line has the same column count and order as every data line.
        /// </summary>
        private static void AddHeaders(ExportConfigurationBase configuration, StreamWriter writer)
        {
            // Starts empty so nothing comes before the first column. After the first column it
            // becomes the configured separator, or '|' when Separator.IsPresent() is false, and it
            // is written before every later column.
            var sep = string.Empty;

            for (int j = 0; j < configuration.Columns.Count; j++)
            {
                writer.Write(sep);
                writer.Write(configuration.Columns[j].ColumnHeader);

                if (string.IsNullOrWhiteSpace(sep))
                {
                    sep = configuration.Separator.IsPresent() ? configuration.Separator : "|";
                }
            }

            writer.WriteLine();
        }

        private static void AddRows(ExportConfigurationBase configuration, StreamWriter writer, IEnumerable<IDataModel> rows)
        {
            foreach (var row in rows)
            {
                // Reset for each row so every line starts without a leading separator.
                var sep = string.Empty;

                for (int j = 0; j < configuration.Columns.Count; j++)
                {
                    var col = configuration.Columns[j];

                    writer.Write(sep);

                    // Values are looked up by ColumnName, not by position, so the configuration
                    // decides which row fields appear and in what order.
                    var value = row[col.ColumnName];

                    // A null value writes nothing, but the separator step below still runs, so the
                    // empty cell keeps later columns aligned.
                    if (value != null)
                    {
                        if (value.IsDecimal())
                        {
                            var dec = Convert.ToDecimal(value);
                            // The decimal mark and the number of decimals come from the sample
                            // format. The default "12,34" has no '.', so ',' is the mark;
                            // splitting gives "12" and "34", which means 2 decimals, and 1234.5 is
                            // written as "1234,50". A format of "0.000" gives '.' and 3 decimals,
                            // and a format with no mark gives 0 decimals.
                            var fmt = col.OutputFormat.IsPresent() ? col.OutputFormat : "12,34";
                            var decimalSeparator = fmt.Contains('.') ? "." : ",";
                            var decfmt = fmt.Split(decimalSeparator);
                            var decimals = decfmt.Length == 2 ? decfmt[1].Length : 0;

                            var numberFormat = new System.Globalization.NumberFormatInfo()
                            {
                                NumberGroupSeparator = string.Empty,
                                NumberDecimalDigits = decimals,
                                NumberDecimalSeparator = decimalSeparator
                            };

                            // The "F" specifier takes its digit count from NumberDecimalDigits and
                            // writes no group separators.
                            writer.Write(dec.ToString("F", numberFormat));
                        }
                        else if (value.IsDateTime())
                        {
                            var date = Convert.ToDateTime(value);
                            // In a custom date format, '/' is replaced by the date separator of
                            // the current culture.
                            var fmt = col.OutputFormat.IsPresent() ? col.OutputFormat : "dd/MM/yyyy";

                            writer.Write(date.ToString(fmt));
                        }
                        else if (value.IsInteger())
                        {
                            writer.Write(Convert.ToInt64(value));
                        }
                        else
                        {
                            writer.Write(Convert.ToString(value));
                        }
                    }

                    if (string.IsNullOrWhiteSpace(sep))
                    {
                        sep = configuration.Separator.IsPresent() ? configuration.Separator : "|";
                    }
                }

                writer.WriteLine();
            }
        }

        public byte[] Export(ExportConfigurationBase configuration, IEnumerable<IDataModel> rows)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (rows == null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            // Encoding.UTF8 makes the writer start the output with a UTF-8 byte order mark. The
            // writer is disposed before the stream, after ToArray has already copied the bytes.
            using (var ms = new MemoryStream())
            using (var writer = new StreamWriter(ms, Encoding.UTF8))
            {
                if (!configuration.ExcludeColumnHeaders)
                {
                    AddHeaders(configuration, writer);
                }

                AddRows(configuration, writer, rows);

                // Moves the writer's buffered characters into the memory stream. Without it,
                // ToArray could miss the end of the output.
                writer.Flush();

                ms.Position = 0;

                return ms.ToArray();
            }
        }
    }
}
