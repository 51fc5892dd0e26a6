/*
 * Contract for exporting one user's chat messages, identified by UserIdentifier, to a file
 * returned as a FileDto.
 */
using System.Collections.Generic;
using Abp;
using Peltafen.Compliance.Chat.Dto;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Chat.Exporting
{
    public interface IChatMessageListExcelExporter
    {
        FileDto ExportToFile(UserIdentifier user, List<ChatMessageExportDto> messages);
    }
}
