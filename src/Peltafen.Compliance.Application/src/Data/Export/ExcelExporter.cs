/*
 * Builds an .xlsx workbook in memory with NPOI and returns its bytes. Export creates one sheet and
 * has AddHeaders write optional bordered key-value rows, a blank spacer row and a bold
 * column-header row. AddRows then fills one row per data model after the last header row, and the
 * columns are auto-sized from row 0 before the workbook is serialized. Cell values are written by
 * detected type, and date cells share one cached style per format. Output stops with a localized
 * notice row a few rows before the sheet's row limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Abp.Localization;
using Abp.Reflection.Extensions;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XSSF.UserModel;
using Peltafen.Compliance.Data;

namespace Peltafen.Compliance.Data.Export
{
    /// <summary>
    /// The only state is the localization manager used for the truncation notice; every Export call
    /// builds its own workbook.
    /// </summary>
    public class ExcelExporter
    {
        private readonly ILocalizationManager _localizationManager;

        public ExcelExporter(ILocalizationManager localizationManager)
        {
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
        }

        /// <summary>
        /// Creates a string cell at the given column and applies the style only when one is passed.
        /// </summary>
        private static void AddHeader(IRow row, ICellStyle style, int index, string headerText)
        {
            var cell = row.CreateCell(index, CellType.String);
            if (style is not null)
            {
                cell.CellStyle = style;
            }
            cell.SetCellValue(headerText);
        }

        /// <summary>
        /// Layout example with two pairs: rows 0 and 1 hold the key in column 0 and the value in a
        /// region merged across columns 1 to 10. Row 2 stays empty, and the column header row goes
        /// to row 3.
        /// </summary>
        private static void AddHeaders(ExportConfigurationBase configuration, ISheet sheet, IDictionary<string, string> keyValuePairs)
        {
            IFont headerTextFont = sheet.Workbook.CreateFont();
            headerTextFont.IsBold = true;
            headerTextFont.FontHeightInPoints = 12;

            // Fonts and styles are created once per call and shared by all header cells, so the
            // header adds only a few styles to the workbook.
            var headerCellStyle = sheet.Workbook.CreateCellStyle();
            headerCellStyle.SetFont(headerTextFont);

            ICellStyle mergedHeaderCellStyle = sheet.Workbook.CreateCellStyle();
            mergedHeaderCellStyle.BorderLeft = BorderStyle.Medium;
            mergedHeaderCellStyle.BorderTop = BorderStyle.Medium;
            mergedHeaderCellStyle.BorderRight = BorderStyle.Medium;
            mergedHeaderCellStyle.BorderBottom = BorderStyle.Medium;
            mergedHeaderCellStyle.SetFont(headerTextFont);

            int rowIndex = 0;
            if (keyValuePairs is not null && keyValuePairs.Count > 0)
            {
                foreach (var kvp in keyValuePairs)
                {
                    var kvpRow = sheet.CreateRow(rowIndex);
                    AddHeader(kvpRow, mergedHeaderCellStyle, 0, kvp.Key);

                    var region = new CellRangeAddress(rowIndex, rowIndex, 1, 10);
                    sheet.AddMergedRegion(region);
                    kvpRow.CreateCell(1, CellType.String).SetCellValue(kvp.Value);
                    // RegionUtil draws the medium border around the whole merged region instead of
                    // only around its first cell.
                    RegionUtil.SetBorderBottom((int)BorderStyle.Medium, region, sheet);
                    RegionUtil.SetBorderLeft((int)BorderStyle.Medium, region, sheet);
                    RegionUtil.SetBorderRight((int)BorderStyle.Medium, region, sheet);
                    RegionUtil.SetBorderTop((int)BorderStyle.Medium, region, sheet);
                    ++rowIndex;
                }

                // Empty row between key-value pairs and columns headers
                sheet.CreateRow(rowIndex++);
            }

            if (!configuration.ExcludeColumnHeaders)
            {
                // With no pairs the header goes to row 0; otherwise LastRowNum + 1 lands right
                // after the spacer row, which equals rowIndex at this point.
                var columnHeaderRow = sheet.CreateRow(rowIndex == 0 ? rowIndex : sheet.LastRowNum + 1);
                // Header cells follow the order of Columns, the same order AddRows uses for
                // values, so header i sits above value i.
                for (int i = 0; i < configuration.Columns.Count; ++i)
                {
                    AddHeader(columnHeaderRow, headerCellStyle, i, configuration.Columns[i].ColumnHeader);
                }
            }
        }

        private void AddRows(
            ExportConfigurationBase configuration,
            ISheet sheet,
            int startRowIndex,
            IEnumerable<IDataModel> rows)
        {
            // Check use of cached styles for the export of large amount of data, the limit of different styles is 64000 per Excel Workbook
            var cachedCellStyles = new Dictionary<string, ICellStyle>();
            int rowIndex = startRowIndex;
            // The limit keeps a margin below the format's row count. For the .xlsx limit of
            // 1,048,576 rows it is 1,048,571, so data fills row indexes up to 1,048,570 and the
            // notice goes into row 1,048,571.
            var maxColumnRows = sheet.Workbook.SpreadsheetVersion.MaxRows - 5;
            foreach (var dataModel in rows)
            {
                if (rowIndex >= maxColumnRows)
                {
                    // Once the limit is reached no further models are enumerated: a single bold
                    // italic notice row is written and the method returns, so its font and style
                    // are created only once.
                    var truncatedRow = sheet.CreateRow(rowIndex++);
                    var truncatedCell = truncatedRow.CreateCell(0);
                    truncatedCell.SetCellValue(_localizationManager.GetString("Data", "Data.Output.Info.ExcelExporter.TruncatedSheet"));

                    IFont truncatedFont = sheet.Workbook.CreateFont();
                    truncatedFont.IsBold = true;
                    truncatedFont.IsItalic = true;
                    truncatedFont.FontHeightInPoints = 12;

                    ICellStyle truncatedCellStyle = sheet.Workbook.CreateCellStyle();
                    truncatedCellStyle.SetFont(truncatedFont);
                    truncatedCell.CellStyle = truncatedCellStyle;

                    return;
                }

                var productRow = sheet.CreateRow(rowIndex++);

                for (int i = 0; i < configuration.Columns.Count; ++i)
                {
                    var cell = productRow.CreateCell(i);
                    var column = configuration.Columns[i];
                    // Values are looked up by ColumnName; a null value leaves the created cell
                    // empty.
                    var cellValue = dataModel[column.ColumnName];
                    if (cellValue is not null)
                    {
                        // The type checks run in this order, so a value that matches several is
                        // written by the first branch; anything that is not a boolean, date or
                        // number becomes text through Convert.ToString.
                        if (cellValue.IsBoolean())
                        {
                            cell.SetCellValue((bool)cellValue);
                        }
                        else if (cellValue.IsDateTime())
                        {
                            // Dates without an output format use dd/MM/yyyy. Each distinct format
                            // gets one style, so 10,000 date cells in two formats add only two
                            // styles.
                            var outputFormat = column.OutputFormat.IsPresent() ? column.OutputFormat : "dd/MM/yyyy";
                            if (!cachedCellStyles.ContainsKey(outputFormat))
                            {
                                var newDateTimeFormat = sheet.Workbook.CreateDataFormat();
                                var newDateTimeStyle = sheet.Workbook.CreateCellStyle();
                                newDateTimeStyle.DataFormat = newDateTimeFormat.GetFormat(outputFormat);
                                cachedCellStyles.Add(outputFormat, newDateTimeStyle);
                            }

                            cell.SetCellValue((DateTime)cellValue);
                            cell.CellStyle = cachedCellStyles[outputFormat];
                        }
                        else if (cellValue.IsNumber())
                        {
                            // Numbers are stored as doubles, so integers beyond 2^53 or long
                            // decimals may be rounded.
                            cell.SetCellValue(Convert.ToDouble(cellValue));
                        }
                        else
                        {
                            cell.SetCellValue(Convert.ToString(cellValue));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Requires configuration and rows; keyValuePairs may be null or empty, and then neither
        /// pair rows nor the spacer row are written.
        /// </summary>
        public byte[] Export(ExportConfigurationBase configuration, IEnumerable<IDataModel> rows, IDictionary<string, string> keyValuePairs)
        {
            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (rows is null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            XSSFWorkbook workbook = new XSSFWorkbook();
            var sheet = (XSSFSheet)workbook.CreateSheet();

            AddHeaders(configuration, sheet, keyValuePairs);
            // Data starts on the row after the last row the header step wrote.
            AddRows(configuration, sheet, sheet.LastRowNum + 1, rows);

            // Row 0 decides how many columns are auto-sized: one per cell it contains. When the
            // sheet has no row 0, the width pass is skipped.
            IRow headerRow = sheet.GetRow(0);
            if (headerRow is not null)
            {
                for (int i = 0; i < headerRow.LastCellNum; ++i)
                {
                    sheet.AutoSizeColumn(i);
                }
            }

            // The whole workbook is serialized into memory and returned as one byte array.
            using var stream = new MemoryStream();
            workbook.Write(stream);
            stream.Position = 0;
            return stream.ToArray();
        }

        /// <summary>
        /// Same steps as the three-argument overload but without key-value rows, so any column
        /// header row is row 0.
        /// </summary>
        public byte[] Export(ExportConfigurationBase configuration, IEnumerable<IDataModel> rows)
        {
            if (configuration is null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (rows is null)
            {
                throw new ArgumentNullException(nameof(rows));
            }

            XSSFWorkbook workbook = new XSSFWorkbook();
            var sheet = (XSSFSheet)workbook.CreateSheet();

            AddHeaders(configuration, sheet, null);
            AddRows(configuration, sheet, sheet.LastRowNum + 1, rows);

            IRow headerRow = sheet.GetRow(0);
            if (headerRow is not null)
            {
                for (int i = 0; i < headerRow.LastCellNum; ++i)
                {
                    sheet.AutoSizeColumn(i);
                }
            }

            using var stream = new MemoryStream();
            workbook.Write(stream);
            return stream.ToArray();
        }
    }
}
