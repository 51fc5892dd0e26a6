/*
 * Builds an Excel workbook that lists tenants and returns it as a FileDto through the exporter
 * base class. ExportToFile gives CreateExcelPackage a callback that creates one sheet, writes a
 * header row of localized labels, and fills one row per tenant from a matching list of property
 * selectors. It then applies a date format to two columns and autosizes columns. Header labels and
 * selectors are paired by position, so adding, removing or reordering a column means changing both
 * lists in step.
 */
using System.Collections.Generic;
using Peltafen.Compliance.DataExporting.Excel.NPOI;
using Peltafen.Compliance.Dto;
using Peltafen.Compliance.MultiTenancy.Dto;
using Peltafen.Compliance.Storage;
using Abp.Timing.Timezone;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Abp.Runtime.Session;

namespace Peltafen.Compliance.MultiTenancy.Export
{
    public class TenantListExcelExporter : NpoiExcelExporterBase, ITenantListExcelExporter
    {
        private readonly ITimeZoneConverter _timeZoneConverter;
        private readonly IAbpSession _abpSession;

        public TenantListExcelExporter(ITimeZoneConverter timeZoneConverter, IAbpSession abpSession, ITempFileCacheManager tempFileCacheManager) :
            base(tempFileCacheManager)
        {
            _timeZoneConverter = timeZoneConverter;
            _abpSession = abpSession;
        }

        /// <summary>
        /// Produces a workbook named TenantList.xlsx. The list's Count also bounds the date-format
        /// loop below, so each tenant must have produced a row at the indices that loop visits.
        /// </summary>
        public FileDto ExportToFile(List<TenantListDto> tenantListDto)
        {
            tenantListDto.ToString();
            return CreateExcelPackage(
                "TenantList.xlsx",
                excelPackage =>
                {
                    var sheet = excelPackage.CreateSheet("TenantList");

                    // The label EmailAddress appears twice: the first heads the company Mail
                    // column and the second heads the contact's ContactoMail column.
                    AddHeader(
                        sheet,
                        L("TenancyCodeName"),
                        L("TenantName"),                                                
                        L("Edition"),                                                
                        L("SubscriptionEndDateUtc"),
                        L("Active"),
                        L("CreationTime"),
                        L("BusinessName"),
                        L("Address"),
                        L("Country"),
                        L("Province-State"),
                        L("City-Town"),
                        L("Commune"),
                        L("ZIPcode"),
                        L("Telephone"),
                        L("EmailAddress"),
                        L("Website"),
                        L("Sector"),
                        L("Currency"),
                        L("TaxResidence"),
                        L("TaxID"),
                        L("IVAcondition"),
                        L("Contributor"),
                        L("Name"),
                        L("Surname"),
                        L("EmailAddress"),
                        L("BusinessPosition"),
                        L("IsPEP")

                        );
                    // Each selector fills the column at its own position, so these 27 selectors
                    // line up one-to-one with the 27 header labels. The value 2 is passed to the
                    // base class as its row argument.
                    AddObjects(
                        sheet, 2, tenantListDto,                        
                        _ => _.TenancyName,
                        _ => _.Name,                        
                        _ => _.EditionDisplayName,
                        _ => _.SubscriptionEndDateUtc,
                        _ => _.IsActive,
                        _ => _.CreationTime,
                        _ => _.RazonSocial,
                        _ => _.Domicilio,
                        _ => _.Pais,
                        _ => _.Provincia,
                        _ => _.Ciudad,
                        _ => _.Comuna,
                        _ => _.CodigoPostal,
                        _ => _.Telefono,
                        _ => _.Mail,
                        _ => _.Web,
                        _ => _.Sector,
                        _ => _.Moneda,
                        _ => _.DomicilioFiscal,
                        _ => _.DocumentoFiscal,
                        _ => _.CondicionIva,
                        _ => _.GranContribuyente,
                        _ => _.ContactoNombre,
                        _ => _.ContactoApellido,
                        _ => _.ContactoMail,
                        _ => _.ContactoCargo,
                        _ => _.EsPep
                        );

                    // Visits row indices 1 through Count, one per tenant. Positions 3 and 5 in
                    // each row's cell list match the fourth and sixth columns,
                    // SubscriptionEndDateUtc and CreationTime, which get a year-month-day display
                    // format.
                    for (var i = 1; i <= tenantListDto.Count; i++)
                    {
                        SetCellDataFormat(sheet.GetRow(i).Cells[3], "yyyy-mm-dd");
                        SetCellDataFormat(sheet.GetRow(i).Cells[5], "yyyy-mm-dd");
                    }

                    // Autosizes column indices 0 through 40, a range wider than the 27 columns
                    // written above.
                    for (var i = 0; i <= 40; i++)
                    {
                        sheet.AutoSizeColumn(i);
                    }
                });
        }

    }
}
