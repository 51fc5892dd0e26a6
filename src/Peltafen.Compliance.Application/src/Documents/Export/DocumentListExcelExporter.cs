/*
 * Builds Excel downloads for document lists through the NPOI exporter base class. Each export
 * creates a single "DocumentList" sheet in a file named DocumentList.xlsx. It writes a localized
 * header row and then one row per DTO, taking each column from the selector in the same position.
 * After that it applies a yyyy-mm-dd format to the date columns of every data row and auto-sizes
 * the columns. ExportToFile writes eight columns for documents, read through their definition.
 * ExportDefinitionsToFile writes twelve columns for definitions, including validation data and
 * notified and reader users.
 */
using Abp.Dependency;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Peltafen.Compliance.DataExporting.Excel.NPOI;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.Storage;
using System.Collections.Generic;

namespace Peltafen.Compliance.Documents.Export
{
    public class DocumentListExcelExporter : NpoiExcelExporterBase, IDocumentListExcelExporter
    {
        /// <summary>
        /// The temp file cache manager is handed to the base class, which stores the generated
        /// file.
        /// </summary>
        public DocumentListExcelExporter(ITempFileCacheManager tempFileCacheManager) : base(tempFileCacheManager)
        {
        }

        public FileDto ExportToFile(List<DocumentDto> documentListDto)
        {
            // A null list throws here, before any workbook is created.
            _ = documentListDto.ToString();

            return CreateExcelPackage(
                "DocumentList.xlsx",
                excelPackage =>
                {
                    var sheet = excelPackage.CreateSheet("DocumentList");

                    // Header labels are positional and must stay in the same order as the
                    // selectors in AddObjects below.
                    AddHeader(
                        sheet,
                        //col  0
                        L("DocumentName"),
                        L("Description"),
                        L("DocumentType"),
                        L("DocumentDefinitionVersion"),
                        L("EffectiveDate"),
                        L("State"),
                        L("Publisher"),
                        L("Tft_PublishDate")
                        );

                    // DocumentType and LastPublisherUser are read with ?., so a missing one leaves
                    // the cell empty instead of failing the export.
                    AddObjects(
                        sheet, 2, documentListDto,
                        //0 - col
                        _ => _.DocumentDefinition.Name,
                        _ => _.DocumentDefinition.Description,
                        _ => _.DocumentDefinition.DocumentType?.Name,
                        _ => _.DocumentDefinition.Version,
                        _ => _.DocumentDefinition.EffectiveDate,
                        _ => _.Status,
                        _ => _.DocumentDefinition.LastPublisherUser?.UserName,
                        _ => _.DocumentDefinition.LastPublishedDate
                        );

                    // Walks rows 1 through Count, the rows right after the header: three documents
                    // mean rows 1, 2 and 3. Index 4 is EffectiveDate and index 7 is
                    // LastPublishedDate, so adding or moving a column means changing these indexes
                    // too.
                    for (int i = 1; i <= documentListDto.Count; i++)
                    {
                        SetCellDataFormat(sheet.GetRow(i).Cells[4], "yyyy-mm-dd");
                        SetCellDataFormat(sheet.GetRow(i).Cells[7], "yyyy-mm-dd");
                    }

                    // Sizes columns 0 to 40, which covers the eight columns written here; an empty
                    // list leaves only the header to size.
                    for (int i = 0; i <= 40; i++)
                    {
                        sheet.AutoSizeColumn(i);
                    }
                });
        }

        /// <summary>
        /// Same layout and file name as ExportToFile, built from definitions directly rather than
        /// through a document.
        /// </summary>
        public FileDto ExportDefinitionsToFile(List<DocumentDefinitionDto> documentListDto)
        {
            _ = documentListDto.ToString();

            return CreateExcelPackage(
                "DocumentList.xlsx",
                excelPackage =>
                {
                    var sheet = excelPackage.CreateSheet("DocumentList");

                    AddHeader(
                        sheet,
                        L("DocumentName"),
                        L("DocumentType"),
                        L("DocumentDefinitionVersion"),
                        L("EffectiveDate"),
                        L("State"),
                        L("Editor"),
                        L("Publisher"),
                        L("Tft_PublishDate"),
                        L("Tft_ValidatorUser"),
                        L("Tft_ValidationDate"),
                        L("UsersNotified"),
                        L("UsersReaders")
                        );

                    // DocumentType is read without ?., so a definition with no type throws while
                    // rows are being written, unlike the null-safe user columns.
                    AddObjects(
                        sheet, 2, documentListDto,
                        //0 - col
                        _ => _.Name,
                        _ => _.DocumentType.Name,
                        _ => _.Version,
                        _ => _.EffectiveDate,
                        _ => _.Status,
                        _ => _.LastEditorUser?.UserName,
                        _ => _.LastPublisherUser?.Name,
                        _ => _.LastPublishedDate,
                        _ => _.LastValidationUser?.UserName,
                        _ => _.LastValidationDate,
                        _ => _.UsersNotified,
                        _ => _.UsersReaders
                        );

                    // Index 3 is EffectiveDate, 7 is LastPublishedDate and 9 is
                    // LastValidationDate, matching the selector order above.
                    for (int i = 1; i <= documentListDto.Count; i++)
                    {
                        SetCellDataFormat(sheet.GetRow(i).Cells[3], "yyyy-mm-dd");
                        SetCellDataFormat(sheet.GetRow(i).Cells[7], "yyyy-mm-dd");
                        SetCellDataFormat(sheet.GetRow(i).Cells[9], "yyyy-mm-dd");
                    }

                    for (int i = 0; i <= 40; i++)
                    {
                        sheet.AutoSizeColumn(i);
                    }
                });
        }
    }
}
