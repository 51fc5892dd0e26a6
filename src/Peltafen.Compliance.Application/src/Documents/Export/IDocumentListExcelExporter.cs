/*
 * Contract for exporting documents, or document definitions, to a file returned as a FileDto.
 */
using System.Collections.Generic;
using Peltafen.Compliance.Dto;

namespace Peltafen.Compliance.Documents.Export
{
    public interface IDocumentListExcelExporter
    {
        FileDto ExportToFile(List<DocumentDto> documentListDto);
        FileDto ExportDefinitionsToFile(List<DocumentDefinitionDto> documentListDto);
    }
}
