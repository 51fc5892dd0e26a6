/*
 * Reads an Excel workbook from a byte array with NPOI and turns each data row into an entity
 * through a callback supplied by the caller. The first row of each processed sheet is skipped as a
 * header. Null results are dropped. Rows whose callback throws are skipped without any report.
 * ProcessExcelFile handles every sheet, as .xlsx by default or as .xls when asked, while
 * ProcessExcelFileAtSheet opens a single sheet and always reads it as .xlsx.
 */
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;

namespace Peltafen.Compliance.DataExporting.Excel.NPOI
{
    public abstract class NpoiExcelImporterBase<TEntity>
    {
        /// <summary>
        /// useOldExcelFormat selects HSSFWorkbook (.xls) instead of XSSFWorkbook (.xlsx). Passing
        /// bytes in the other format makes the workbook constructor throw. Entities are returned in
        /// sheet order, then row order.
        /// </summary>
        protected List<TEntity> ProcessExcelFile(Byte[] fileBytes, Func<ISheet, Int32, TEntity> processExcelRow, Boolean useOldExcelFormat = false)
        {
            var entities = new List<TEntity>();

            IWorkbook workbook;

            using (var memoryStream = new MemoryStream(fileBytes))
            {
                if (!useOldExcelFormat)
                {
                    var hssfwb = new XSSFWorkbook(memoryStream);
                    workbook = hssfwb;
                }
                        
                else
                {
                    var hssfwb = new HSSFWorkbook(memoryStream);
                    workbook = hssfwb;
                }

                for (var i = 0; i < workbook.NumberOfSheets; i++)
                {
                    var sheet = workbook.GetSheetAt(i);
                    var rowEntities = ProcessWorksheet(sheet, processExcelRow);
                    entities.AddRange(rowEntities);
                }
            }

            return entities;
        }

        /// <summary>
        /// The index given to the callback counts enumerated rows, not sheet row numbers. The row
        /// enumerator yields only rows that exist, so a gap in the sheet shifts the indices that
        /// follow it.
        /// </summary>
        private List<TEntity> ProcessWorksheet(ISheet worksheet, Func<ISheet, Int32, TEntity> processExcelRow)
        {
            var entities = new List<TEntity>();

            var rows = worksheet.GetRowEnumerator();
            rows.Reset();

            var rowIndex = 0;
            while (rows.MoveNext())
            {
                //if this is the first row, we'll assume it's the headers and skip it.
                if (rowIndex == 0)
                {
                    rowIndex++;
                    continue;
                }

                try
                {
                    // rowIndex is incremented before the callback runs, so the count still
                    // advances when the callback throws.
                    var entity = processExcelRow(worksheet, rowIndex++);

                    if (entity != null)
                        entities.Add(entity);
                }
                catch (Exception)
                {
                    //I don't like this, but at the moment, there isn't anything we can do here.
                }
            }

            return entities;
        }

        /// <summary>
        /// sheetnumber is zero-based, and an index out of range makes GetSheetAt fail.
        /// </summary>
        protected List<TEntity> ProcessExcelFileAtSheet(Byte[] fileBytes, Int32 sheetnumber, Func<ISheet, Int32, TEntity> processExcelRow)
        {
            var entities = new List<TEntity>();

            using (var memoryStream = new MemoryStream(fileBytes))
            {
                var hssfwb = new XSSFWorkbook(memoryStream);
                var sheet = hssfwb.GetSheetAt(sheetnumber);
                var rowEntities = ProcessWorksheet(sheet, processExcelRow);
                entities.AddRange(rowEntities);
            }

            return entities;
        }
    }
}
