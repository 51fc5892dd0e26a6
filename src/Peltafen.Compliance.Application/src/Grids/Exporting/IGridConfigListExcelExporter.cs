/*
 * Contract for exporting grid configuration rows to a file returned as a FileDto.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Grids.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Grids.Exporting
{
    public interface IGridConfigListExcelExporter
    {
        FileDto ExportToFile(List<GridConfigListDto> personListDtos);
    }
}
