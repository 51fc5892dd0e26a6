/*
 * Exports grid configuration DTOs as GridConfigList.xlsx. The workbook has one sheet with a bold
 * localized header and one row per DTO, with columns in header order. The columns are then
 * auto-sized, and the base class's cached FileDto is returned.
 */
using System.Collections.Generic;
using Peltafen.Compliance.DataExporting.Excel.NPOI;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Grids.Dto;
using Peltafen.Compliance.Storage;

namespace Peltafen.Compliance.Grids.Exporting
{
    /// <summary>
    /// One sheet with a row per grid setting: its name, grid, creator and whether it is shared.
    /// </summary>
    public class GridConfigListExcelExporter : NpoiExcelExporterBase, IGridConfigListExcelExporter
    {
        public GridConfigListExcelExporter(ITempFileCacheManager tempFileCacheManager)
            : base(tempFileCacheManager)
        {
        }

        /// <summary>
        /// A null or empty list still yields a file whose sheet holds only the header row.
        /// </summary>
        public FileDto ExportToFile(List<GridConfigListDto> personListDtos)
        {
            return CreateExcelPackage(
                "GridConfigList.xlsx",
                excelPackage =>
                {
                    var sheet = excelPackage.CreateSheet("GridConfigList");

                    AddHeader(sheet, L("GC.GridConfigName"), L("GC.GridID"), L("GC.CreatedBy"), L("GC.Shared"));
                    AddObjects(sheet, 2, personListDtos,
                        _ => _.GridConfigName,
                        _ => _.GridID,
                        _ => _.CreatedBy,
                        _ => _.Shared);

                    // Four columns match the four headers and selectors. Sizing runs after the
                    // data is written, so each width fits its longest value.
                    for (var i = 0; i < 4; i++)
                    {
                        sheet.AutoSizeColumn(i);
                    }
                });
        }
    }
}
