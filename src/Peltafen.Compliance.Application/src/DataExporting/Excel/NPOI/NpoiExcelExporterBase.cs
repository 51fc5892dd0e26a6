/*
 * Builds .xlsx exports in memory and parks them in the temp file cache. CreateExcelPackage makes
 * an empty workbook and passes it to the caller's creator delegate. The protected helpers fill
 * sheets from inside that delegate. When the delegate returns, the workbook is written to a
 * MemoryStream and its bytes are stored under the new FileDto's FileToken. Only what the delegate
 * wrote before returning ends up in the cached bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Abp.Collections.Extensions;
using Abp;
using Abp.Dependency;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.DataExporting.Excel.NPOI
{
    /// <summary>
    /// Base of the spreadsheet exporters: builds an .xlsx workbook, keeps its bytes in the temp
    /// file cache under the FileDto's token and returns the FileDto. Texts come from the
    /// "Compliance" localization source.
    /// </summary>
    public abstract class NpoiExcelExporterBase : AbpServiceBase, ITransientDependency
    {
        /// <summary>
        /// Receives each finished workbook's bytes, keyed by the FileDto's FileToken.
        /// </summary>
        private readonly ITempFileCacheManager _tempFileCacheManager;

        protected NpoiExcelExporterBase(ITempFileCacheManager tempFileCacheManager)
        {
            _tempFileCacheManager = tempFileCacheManager;
            // Set in the base constructor, so every L call made by a derived exporter during an
            // export already resolves against this source.
            LocalizationSourceName = ComplianceConsts.LocalizationSourceName;
        }

        protected FileDto CreateExcelPackage(string fileName, Action<XSSFWorkbook> creator)
        {
            // The MIME type is the Office Open XML spreadsheet type. The FileToken read below
            // becomes the cache key the caller later uses.
            var file = new FileDto(fileName, "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            var workbook = new XSSFWorkbook();

            // All sheet content must be written here. Nothing done to the workbook after Write
            // reaches the cache.
            creator(workbook);

            using (var stream = new MemoryStream())
            {
                workbook.Write(stream);
                // ToArray copies the buffer, so the stored bytes outlive the disposed stream.
                _tempFileCacheManager.SetFile(file.FileToken, stream.ToArray());
            }

            return file;
        }

        /// <summary>
        /// Writes the header texts in bold on the sheet's first row.
        /// </summary>
        protected void AddHeader(ISheet sheet, params string[] headerTexts)
        {
            // A null or empty list writes nothing, not even an empty row 0.
            if (headerTexts.IsNullOrEmpty())
            {
                return;
            }

            // The header is always row 0, which is why AddObjects starts its data at row 1.
            var row = sheet.CreateRow(0);

            for (var i = 0; i < headerTexts.Length; i++)
            {
                var cell = row.CreateCell(i);
                cell.SetCellValue(headerTexts[i]);

                // Each header cell gets its own new style and font, so four headers add four
                // styles and four fonts to the workbook.
                var style = sheet.Workbook.CreateCellStyle();
                var font = sheet.Workbook.CreateFont();
                font.IsBold = true;
                style.SetFont(font);
                cell.CellStyle = style;
            }
        }

        /// <summary>
        /// Writes one row per item, the columns given by the selectors, on the rows right after the
        /// header (rows 1 to Count, whatever startRowIndex says).
        /// </summary>
        protected void AddObjects<T>(ISheet sheet, int startRowIndex, IList<T> items, params Func<T, object>[] propertySelectors)
        {
            // With no items or no selectors the sheet is left untouched.
            if (items.IsNullOrEmpty() || propertySelectors.IsNullOrEmpty())
            {
                return;
            }

            // i is 1-based, so it is both the sheet row and one past the item index: item 0 goes
            // to row 1 and item 4 to row 5.
            for (var i = 1; i <= items.Count; i++)
            {
                var row = sheet.CreateRow(i);

                for (var j = 0; j < propertySelectors.Length; j++)
                {
                    var cell = row.CreateCell(j);
                    var value = propertySelectors[j](items[i - 1]);

                    switch (value)
                    {
                        // The cell is still created but holds no value, so it shows blank.
                        case null:
                            break;
                        case DateTime dateTime:
                            // Stored as an Excel date serial number, which displays as a plain
                            // number unless a date format is applied with SetCellDataFormat.
                            cell.SetCellValue(dateTime);
                            break;
                        case bool boolean:
                            cell.SetCellValue(boolean);
                            break;
                        // Only these six numeric types are written as numbers. Others, such as
                        // byte or uint, fall to the default case and become text.
                        case int or long or short or decimal or double or float:
                            cell.SetCellValue(Convert.ToDouble(value));
                            break;
                        default:
                            // Everything else is written as its ToString text, e.g. an enum
                            // member's name.
                            cell.SetCellValue(value.ToString());
                            break;
                    }
                }
            }
        }

        protected void SetCellDataFormat(ICell cell, string dataFormat)
        {
            if (cell == null)
            {
                // A null cell is silently ignored.
                return;
            }

            // A new style replaces the cell's current one, so earlier styling such as bold is
            // lost.
            var dateStyle = cell.Sheet.Workbook.CreateCellStyle();
            var format = cell.Sheet.Workbook.CreateDataFormat();
            // dataFormat is an Excel format string such as "dd/mm/yyyy". GetFormat returns the
            // index of an existing matching format or registers a new one.
            dateStyle.DataFormat = format.GetFormat(dataFormat);
            cell.CellStyle = dateStyle;
        }
    }
}
