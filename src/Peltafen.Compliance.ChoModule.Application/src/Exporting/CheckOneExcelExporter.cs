/*
 * Builds an Excel workbook from a DataTable and a list of grid column settings, stores its bytes
 * in the temp file cache and returns a FileDto describing it. ExportToFile passes a lambda to
 * CreateExcelPackage, which runs it on a new workbook and then calls Save. The lambda writes
 * localized group headers in row 0 and column headers in row 1, merges runs of adjacent equal
 * group headers, and has AddRows write the data from row 2 down. Column order in the sheet follows
 * the config list, not the DataTable.
 */
using Abp.Localization;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Storage;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Peltafen.Compliance.Grids;

namespace Peltafen.Compliance.ChoModule.Exporting
{
    public class CheckOneExcelExporter
    {
        private readonly ITempFileCacheManager _tempFileCacheManager;
        private readonly ILocalizationContext _localizationContext;

        /// <summary>
        /// Looks up a localized string from the "Cho" source in the current localization context;
        /// both header rows use it with the "Cho.Panels." key prefix.
        /// </summary>
        private string L(string name) => new LocalizableString(name, "Cho").Localize(_localizationContext);


        public CheckOneExcelExporter(ILocalizationContext localizationContext, ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
            _localizationContext = localizationContext;
        }

        #region borrowed from abp core

        protected FileDto CreateExcelPackage(string fileName, Action<XSSFWorkbook> creator)
        {
            var file = new FileDto(fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            var excelPackage = new XSSFWorkbook();

            // The creator must finish filling the workbook before Save serializes it.
            creator(excelPackage);
            Save(excelPackage, file);

            return file;
        }

        #region borrowed from ExcelExporterBase

        private void Save(XSSFWorkbook excelPackage, FileDto file)
        {
            // The workbook is serialized into memory and its bytes are stored under the FileDto's
            // token, so nothing is written to disk here.
            using var fileStream = new MemoryStream();
            excelPackage.Write(fileStream);
            _tempFileCacheManager.SetFile(file.FileToken, fileStream.ToArray());
        }

        #endregion

        #endregion

        public FileDto ExportToFile(DataTable items, List<GridConfigColumnDto> config, string fileName, string sheetName)
        {
            return CreateExcelPackage(
                fileName + ".xlsx",
                excelPackage =>
                {
                    var sheet = excelPackage.CreateSheet(sheetName);
                    var headerFont = sheet.Workbook.CreateFont();
                    headerFont.IsBold = true;
                    headerFont.FontHeightInPoints = 12;
                    // Both header rows are created up front because AddGroupColumnHeader and
                    // AddColumnHeader fetch them with GetRow and only add cells to them.
                    sheet.CreateRow(0);
                    sheet.CreateRow(1);

                    int cellIndex = 0;

                    foreach (var column in config)
                    {
                        AddColumnHeader(sheet, cellIndex, L("Cho.Panels." + column.ColName), headerFont);
                        cellIndex++;
                    }

                    // Group Headers

                    cellIndex = 0;

                    foreach (var column in config)
                    {
                        AddGroupColumnHeader(sheet, cellIndex, L("Cho.Panels." + column.HeaderName), headerFont);
                        cellIndex++;
                    }

                    // merge columns with same header
                    string prevEntry = "";
                    int numMatches = 0;
                    cellIndex = 0;

                    // Tracks runs of adjacent columns with equal raw HeaderName, compared before
                    // localization; numMatches counts how many columns past the first one a run
                    // extends. When a different header ends a run, the row 0 cells from
                    // cellIndex-1-numMatches to cellIndex-1 are merged. Example: headers A,A,B
                    // give a merge of columns 0 to 1 when B is reached.
                    foreach (var column in config)
                    {
                        if (cellIndex > 0 && prevEntry == column.HeaderName)
                            numMatches++;
                        else if (cellIndex > 0)
                        {
                            // This is the same test as numMatches > 0, so a run of one column gets
                            // no merge region.
                            if (cellIndex - 1 - numMatches < (cellIndex - 1))
                            {
                                var firstCell = new NPOI.SS.Util.CellRangeAddress(0, 0, cellIndex - 1 - numMatches, cellIndex - 1);
                                sheet.AddMergedRegion(firstCell);
                            }

                            numMatches = 0;
                        }

                        prevEntry = column.HeaderName;
                        cellIndex++;
                    }

                    // A run that reaches the last column is never closed inside the loop, so it is
                    // merged here; headers A,B,B leave cellIndex at 3 and numMatches at 1, which
                    // merges columns 1 to 2.
                    if (numMatches > 0)
                    {
                        var lastCell = new NPOI.SS.Util.CellRangeAddress(0, 0, cellIndex - 1 - numMatches, cellIndex - 1);
                        sheet.AddMergedRegion(lastCell);
                    }

                    // Data starts at row 2, below the two header rows.
                    AddRows(sheet, 2, items, config);

                });
        }

        private static void AddGroupColumnHeader(ISheet sheet, int columnIndex, string headerText, IFont font)
        {
            var cell = sheet.GetRow(0).CreateCell(columnIndex);
            cell.SetCellValue(headerText);

            ICellStyle style = sheet.Workbook.CreateCellStyle();

            style.SetFont(font);
            cell.CellStyle = style;
        }

        private static void AddColumnHeader(ISheet sheet, int columnIndex, string headerText, IFont font)
        {
            var cell = sheet.GetRow(1).CreateCell(columnIndex);
            cell.SetCellValue(headerText);

            ICellStyle style = sheet.Workbook.CreateCellStyle();

            style.SetFont(font);
            cell.CellStyle = style;
        }

        protected void AddRows(ISheet sheet, int startRowIndex, DataTable items, List<GridConfigColumnDto> config)
        {
            // Rows
            for (var i = 1; i <= items.Rows.Count; i++)
            {
                // With startRowIndex 2, data row i lands on sheet row i+1, so the first DataTable
                // row goes to sheet row 2.
                var row = sheet.CreateRow(i + (startRowIndex - 1));
                var dataSource = items.Rows[i - 1].ItemArray;


                for (var j = 0; j < config.Count; j++)
                {
                    //mapping from dt to excel
                    var cell = row.CreateCell(j);

                    // Each ColName must name a column in the table; the lookup by name lets the
                    // config order differ from the table's column order.
                    int dtColIndex = items.Columns[config[j].ColName].Ordinal;

                    if (dataSource[dtColIndex] != null)
                    {
                        // Values are written as text via ToString, so numbers and dates become
                        // string cells.
                        cell.SetCellValue(dataSource[dtColIndex].ToString());
                    }
                }
            }
        }
    }
}
