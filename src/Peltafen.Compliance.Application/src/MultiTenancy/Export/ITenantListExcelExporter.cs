/*
 * Contract for exporting tenant list rows to a file returned as a FileDto.
 */
using Peltafen.Compliance.Dto;
using System.Collections.Generic;
using Peltafen.Compliance.MultiTenancy.Dto;

namespace Peltafen.Compliance.MultiTenancy.Export
{
    public interface ITenantListExcelExporter
    {
        FileDto ExportToFile(List<TenantListDto> tenantListDto);
    }
}
