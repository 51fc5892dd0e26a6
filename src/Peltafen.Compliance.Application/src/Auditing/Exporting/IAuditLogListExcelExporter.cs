/*
 * Contract for turning audit log rows, or entity change rows, into a file described by a FileDto.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Auditing.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Auditing.Exporting
{
    public interface IAuditLogListExcelExporter
    {
        FileDto ExportToFile(List<AuditLogListDto> auditLogListDtos);
        FileDto ExportToFile(List<EntityChangeListDto> entityChangeListDtos);
    }
}
