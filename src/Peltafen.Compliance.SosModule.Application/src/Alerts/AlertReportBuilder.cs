/*
 * Turns one AlertReportModel into a PDF, built in memory, and returns its bytes. BuildReport sets
 * up an A4 iText document and registers a page-start handler that receives the logo path. It then
 * calls the Print methods in a fixed order, each appending headings, tables and converted HTML
 * fragments to the one shared layout Document; most sections return early and add nothing when
 * their data is missing or empty. Only after every section is laid out, so the final page count is
 * known, does it stamp a numbered footer on each page. Labels come from the "Sos", "Globals" and
 * "People" localization sources, every UTC timestamp is converted to the configured time zone, and
 * numbers go through two NumberFormatInfo instances built from localized separators.
 */
using Abp.Localization;
using Abp.Timing.Timezone;
using iText.Html2pdf;
using iText.Kernel.Colors;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.Pdf;
using Peltafen.Compliance.SosModule.Universal;
using Peltafen.Compliance.Workflows;

namespace Peltafen.Compliance.SosModule.Alerts
{
    /// <summary>
    /// Apart from the readonly fields set by the constructor it keeps no state between calls: each
    /// BuildReport call makes its own stream, writer and documents, so one instance can produce
    /// several reports one after another.
    /// </summary>
    internal class AlertReportBuilder
    {
        /// <summary>
        /// Source of every label and format string; the L, LGlobals, LPeople and LWorkflows helpers
        /// all read through it.
        /// </summary>
        private readonly ILocalizationManager _localizationManager;

        /// <summary>
        /// Checked to be non-blank in the constructor and handed to a new DefaultEventHandler on
        /// each BuildReport call.
        /// </summary>
        private readonly string _logoPath;

        /// <summary>
        /// Time zone id given to every TimezoneHelper.ConvertFromUtc call, for the data dates as
        /// well as the footer timestamp.
        /// </summary>
        private readonly string _timeZoneId;

        /// <summary>
        /// Integer format used with "N" for alert numbers, case numbers, counts and share
        /// quantities; with "." as group separator, 1234567 prints as "1.234.567" and no decimals
        /// are ever shown.
        /// </summary>
        private readonly NumberFormatInfo _int_nfi;

        /// <summary>
        /// Same localized separators as the integer format but with two decimals, used for totals,
        /// averages, percentages and profile amounts; with "," as decimal and "." as group
        /// separator, 1234.5 prints as "1.234,50".
        /// </summary>
        private readonly NumberFormatInfo _dec_nfi;

        /// <summary>
        /// Background of heading bands and the colour of the border that frames the alert summary
        /// box.
        /// </summary>
        private readonly DeviceRgb _lightBlue;

        /// <summary>
        /// Background of table header cells and colour of the thin bottom border that separates
        /// table rows.
        /// </summary>
        private readonly DeviceRgb _lightGray;

        /// <summary>
        /// Created once per builder and assigned to every element converted from HTML, so fragments
        /// from rich text come out in the same typeface.
        /// </summary>
        private readonly PdfFont _helvetica;

        /// <summary>
        /// Validates logoPath first, then timeZoneId, then the localization manager, so when
        /// several arguments are bad the logoPath error is the one thrown.
        /// </summary>
        public AlertReportBuilder(ILocalizationManager localizationManager, string logoPath, string timeZoneId)
        {
            if (string.IsNullOrWhiteSpace(logoPath))
            {
                throw new ArgumentException("'logoPath' cannot be null or whitespace.", "logoPath");
            }

            if (string.IsNullOrWhiteSpace(timeZoneId))
            {
                throw new ArgumentException("'timeZoneId' cannot be null or whitespace.", "timeZoneId");
            }

            // Must be assigned before the number formats below, because LGlobals reads this field
            // to fetch the separators.
            _localizationManager = (localizationManager ?? throw new ArgumentNullException("localizationManager"));
            _logoPath = logoPath;
            _timeZoneId = timeZoneId;
            // Separators are looked up once, here at construction time, not on each report, so
            // both formats keep whatever the localization returned when the builder was made.
            _int_nfi = new NumberFormatInfo
            {
                NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator"),
                NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"),
                NumberDecimalDigits = 0
            };
            _dec_nfi = new NumberFormatInfo
            {
                NumberDecimalSeparator = LGlobals("Fmt.NumberDecimalSeparator"),
                NumberGroupSeparator = LGlobals("Fmt.NumberGroupSeparator"),
                NumberDecimalDigits = 2
            };
            // Converts a System.Drawing colour into an iText device colour; the gray below is
            // given directly as RGB fractions.
            _lightBlue = new DeviceRgb(System.Drawing.Color.LightSteelBlue);
            _lightGray = new DeviceRgb(0.95f, 0.95f, 0.95f);
            // Loads the standard Helvetica font by name, so no font file is needed.
            _helvetica = PdfFontFactory.CreateFont("Helvetica");
        }

        /// <summary>
        /// Only the model reference itself is checked for null; the Print methods dereference
        /// model.Alert, Alert.Person and the collections such as SystemLogs, AlertAttachments,
        /// Domicilios, CorporateStructure, Cuentas, AlertHistory and Jobs without checks, so these
        /// must be set.
        /// </summary>
        public byte[] BuildReport(AlertReportModel model)
        {
            if (model is null)
            {
                throw new ArgumentNullException("model");
            }

            byte[] bytes;
            // All PDF output goes to this in-memory stream, which the using block disposes once
            // its contents have been copied out.
            using (MemoryStream memoryStream = new MemoryStream())
            {
                // Registered for "StartPdfPage", so iText calls it each time a new page begins; it
                // is built per report with the logo path.
                DefaultEventHandler handler = new DefaultEventHandler(_logoPath);
                PdfWriter writer = new PdfWriter(memoryStream);
                // Keeps the memory stream open when the PDF document is closed further down,
                // leaving its disposal to the using block.
                writer.SetCloseStream(false);
                PdfDocument pdfDocument = new PdfDocument(writer);
                pdfDocument.AddEventHandler("StartPdfPage", handler);
                pdfDocument.GetCatalog().Put(PdfName.Creator, new PdfString("Compliance One by Peltafen S.A."));
                pdfDocument.GetCatalog().Put(PdfName.Subject, new PdfString(L("AlertReportBuilder.Subject")));
                // Creation date taken from ABP's Clock.Now after passing it through Truncate,
                // stored unconverted, unlike the footer time which is converted to the configured
                // zone.
                pdfDocument.GetCatalog().Put(PdfName.CreationDate, new iText.Kernel.Pdf.PdfDate(Abp.Timing.Clock.Now.Truncate()).GetPdfObject());
                // The false argument turns off immediate flushing, which keeps laid-out pages in
                // memory; the footer loop below draws on earlier pages afterwards and relies on
                // them not having been flushed yet.
                iText.Layout.Document document = new iText.Layout.Document(pdfDocument, iText.Kernel.Geom.PageSize.A4, false);
                // Margins are given as top, right, bottom, left; the 50-point bottom margin keeps
                // body content clear of the footer drawn at 25 points from the bottom edge.
                document.SetMargins(75f, 20f, 50f, 20f);
                // The order of these calls is the order of sections in the PDF; moving a call
                // moves its section.
                PrintAlertData(document, model);
                PrintPersonData(document, model);
                PrintWorkflowFile(document, model);
                PrintAttahments(document, model);
                PrintAlertSnapshotPersonAcumulators(document, model);
                PrintAlertSystemLog(document, model);
                PrintAlertOrigin(document, model);
                // Read only after every section has been added, so it is the final page count used
                // in "page N of M".
                int numberOfPages = pdfDocument.GetNumberOfPages();
                // Computed once so every page shows the same timestamp; it is a separate Clock.Now
                // call from the catalog creation date.
                DateTime? dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(Abp.Timing.Clock.Now.Truncate(), _timeZoneId);
                int j;
                Paragraph footerText;
                // iText page numbers start at 1, so the loop runs from 1 to the page count
                // inclusive.
                for (j = 1; j <= numberOfPages; j++)
                {
                    // The localized footer format receives the page number, the total and the
                    // timestamp as arguments 0, 1 and 2; for page 2 of 5 these are 2, 5 and the
                    // converted time.
                    footerText = new Paragraph().SetFontSize(9f).Add(L("AlertReportBuilder.Footer", j, numberOfPages, dt));
                    // Centres the footer horizontally on each page's own width at 25 points above
                    // the bottom; on an A4 page, 595 points wide, that is x = 297.5.
                    document.ShowTextAligned(footerText, pdfDocument.GetPage(j).GetPageSize().GetWidth() / 2f, 25f, j, TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0f);
                }

                // Closing the layout document finishes and writes the whole PDF into the memory
                // stream; the bytes are only complete after this.
                document.Close();
                memoryStream.Position = 0L;
                bytes = memoryStream.ToArray();
            }

            return bytes;
        }

        /// <summary>
        /// Crea un párrafo para caption de campo del alerta.
        /// </summary>
        private static Paragraph CreateCaptionParagraph(string text)
        {
            // Captions are uppercased with the current culture; several callers already uppercase
            // the text themselves, which gives the same result.
            return new Paragraph().SetFontSize(8f).SetFontColor(ColorConstants.GRAY).Add(text?.ToUpper());
        }

        /// <summary>
        /// Crea un párrafo para dato de campo del alerta.
        /// </summary>
        private static Paragraph CreateDataParagraph(string text)
        {
            // Data values are 10 pt with an 8 pt bottom margin, which spaces out the caption/value
            // pairs stacked in a cell.
            return new Paragraph().SetFontSize(10f).SetMarginBottom(8f).Add(text);
        }

        private Paragraph CreateNotAvailableParagraph()
        {
            // Same size and spacing as a data paragraph but grey, showing the localized "not
            // available" label in place of a missing value.
            return new Paragraph().SetFontColor(ColorConstants.GRAY).SetFontSize(10f).SetMarginBottom(8f).Add(LGlobals("Lbl.NotAvailable"));
        }

        /// <summary>
        /// Crea una celda para una tabla.
        /// </summary>
        private static Cell CreateTableCell(string text)
        {
            // Appending "" turns a null text into an empty string, so a missing value gives an
            // empty cell rather than reaching Paragraph with null.
            return new Cell().SetPaddings(4f, 4f, 4f, 4f).SetFontSize(8f).SetBorder(Border.NO_BORDER)
                .Add(new Paragraph(text + ""));
        }

        /// <summary>
        /// Crea una celda tipo encabezado para una tabla.
        /// </summary>
        private Cell CreateTableHeaderLeft(string text)
        {
            // Header cell with rounded left corners; tables use this for their first column,
            // CreateTableHeaderRight for the last and CreateTableHeaderCenter in between, so the
            // header row reads as one rounded gray band.
            return new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
                .SetBorderTopLeftRadius(new BorderRadius(4f)).SetBorderBottomLeftRadius(new BorderRadius(4f))
                .SetBackgroundColor(_lightGray)
                .Add(new Paragraph(text));
        }

        /// <summary>
        /// Crea una celda tipo encabezado para una tabla.
        /// </summary>
        private Cell CreateTableHeaderCenter(string text)
        {
            // Middle header cell with square corners, same padding, size and background as the
            // outer ones.
            return new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
                .SetBackgroundColor(_lightGray)
                .Add(new Paragraph(text));
        }

        /// <summary>
        /// Crea una celda tipo encabezado para una tabla.
        /// </summary>
        private Cell CreateTableHeaderRight(string text)
        {
            // Right-hand header cell with rounded right corners, closing the band opened by
            // CreateTableHeaderLeft.
            return new Cell().SetFontSize(8f).SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER)
                .SetBorderTopRightRadius(new BorderRadius(4f)).SetBorderBottomRightRadius(new BorderRadius(4f))
                .SetBackgroundColor(_lightGray)
                .Add(new Paragraph(text));
        }

        /// <summary>
        /// Crea una tabla estilo Heading 1.
        /// </summary>
        private Table CreateHeading1(string text)
        {
            // A heading is a one-column full-width table, so it can carry a background and a
            // rounded top-left corner, and can be added to the document or nested inside a cell.
            Table table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginBottom(4f).UseAllAvailableWidth();
            table.AddCell(new Cell().SetFontSize(12f).SetFontColor(ColorConstants.WHITE).SetBorder(Border.NO_BORDER).SetBorderTopLeftRadius(new BorderRadius(8f))
                .SetBackgroundColor(_lightBlue)
                .SetPaddings(4f, 8f, 4f, 8f)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));
            return table;
        }

        /// <summary>
        /// Looks the name up in the "Sos" localization source.
        /// </summary>
        private string L(string name)
        {
            return Abp.Localization.LocalizationManagerExtensions.GetString(_localizationManager, "Sos", name);
        }

        private string L(string name, params object[] args)
        {
            // Fills the localized text with string.Format under the current culture; arguments
            // beyond the placeholders are ignored, while a placeholder index with no matching
            // argument throws FormatException.
            return string.Format(L(name), args);
        }

        private string LGlobals(string name)
        {
            // Looks the name up in the "Globals" source, which supplies formats, yes/no words and
            // the number separators.
            return Abp.Localization.LocalizationManagerExtensions.GetString(_localizationManager, "Globals", name);
        }

        private string LPeople(string name)
        {
            // Looks the name up in the "People" source, used for person, customer, address and
            // corporate structure labels.
            return Abp.Localization.LocalizationManagerExtensions.GetString(_localizationManager, "People", name);
        }

        private string LWorkflows(string name)
        {
            // Looks the name up in the "Workflows" source.
            return Abp.Localization.LocalizationManagerExtensions.GetString(_localizationManager, "Workflows", name);
        }

        /// <summary>
        /// Imprime los datos de Alert.
        /// </summary>
        private void PrintAlertData(iText.Layout.Document doc, AlertReportModel model)
        {
            // Three equal columns for the summary box: a banner row and an alert-name row span all
            // three, and the third row holds three field columns.
            Table mainTable = new Table(UnitValue.CreatePercentArray(new float[3] { 33.333332f, 33.333332f, 33.333332f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth().SetMarginBottom(12f);
            // Banner across all three columns with the person's identification and name in white
            // on light blue, with a rounded top-left corner.
            Cell cellTop = new Cell(1, 3).SetPaddings(4f, 12f, 4f, 12f).SetBorder(Border.NO_BORDER).SetBorderTopLeftRadius(new BorderRadius(8f))
                .SetBackgroundColor(_lightBlue);
            cellTop.Add(new Paragraph().SetFontSize(12f).SetFontColor(ColorConstants.WHITE).Add(model.Alert.Person.Identification));
            cellTop.Add(new Paragraph().SetFontSize(18f).SetFontColor(ColorConstants.WHITE).Add(model.Alert.Person.Name));
            mainTable.AddCell(cellTop);
            // Second full-width row; its left and right borders continue the box below the banner.
            cellTop = new Cell(1, 3).SetPaddings(12f, 12f, 4f, 12f).SetBorder(Border.NO_BORDER).SetBorderLeft(new SolidBorder(_lightBlue, 1f))
                .SetBorderRight(new SolidBorder(_lightBlue, 1f));
            cellTop.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.Alert")));
            cellTop.Add(CreateDataParagraph(model.Alert.AlertConfiguration.Name));
            mainTable.AddCell(cellTop);
            // First field column; with the left and bottom borders here, the bottom border of the
            // middle column and the right and bottom borders of the third column, the three close
            // the box.
            Cell cell = new Cell().SetPaddings(4f, 12f, 0f, 12f).SetBorder(Border.NO_BORDER).SetBorderLeft(new SolidBorder(_lightBlue, 1f))
                .SetBorderBottom(new SolidBorder(_lightBlue, 1f));
            cell.Add(CreateCaptionParagraph(L("SosAlert.AlertNo.Caption")));
            cell.Add(CreateDataParagraph(model.Alert.AlertNo.ToString("N", _int_nfi)));
            // Creation time is shown converted to the configured zone; .Value requires the
            // conversion to produce a date.
            DateTime? dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(model.Alert.CreatedOnUtc, _timeZoneId);
            cell.Add(CreateCaptionParagraph(L("SosAlert.CreatedOnUtc.Caption")));
            cell.Add(CreateDataParagraph(dt.Value.ToString(LGlobals("Fmt.DateTime"))));
            // Expiration date is only printed when set, and is formatted as a date without any
            // time zone conversion.
            DateTime? dt2 = model.Alert.ExpirationDate;
            if (dt2.HasValue)
            {
                cell.Add(CreateCaptionParagraph(L("SosAlert.ExpirationDate.Caption")));
                dt2 = model.Alert.ExpirationDate;
                DateTime dateTime = dt2.Value;
                cell.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.Date"))));
            }

            cell.Add(CreateCaptionParagraph(L("SosAlert.CreatedByUserId.Caption")));
            // Null-conditional access means a missing creator prints as a single space instead of
            // throwing.
            cell.Add(CreateDataParagraph(model.Alert.CreatedByUser?.Name + " " + model.Alert.CreatedByUser?.Surname));
            mainTable.AddCell(cell);
            cell = new Cell().SetPaddings(4f, 12f, 0f, 12f).SetBorder(Border.NO_BORDER).SetBorderBottom(new SolidBorder(_lightBlue, 1f));
            // A case number is shown only when greater than zero; null, zero or negative values
            // show the localized "No". For example, 1234 becomes "1.234" when "." is the group
            // separator.
            string str = ((model.Alert.CaseNumber > 0) ? model.Alert.CaseNumber.Value.ToString("N", _int_nfi) : LGlobals("Lbl.No"));
            cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.CaseNumber").ToUpper()));
            cell.Add(CreateDataParagraph(str));
            // The label key is built from the enum member name, so a value named X reads
            // "SosAlertQualification.X"; a value with no defined name gives the key
            // "SosAlertQualification.".
            str = L("SosAlertQualification." + Enum.GetName(typeof(SosAlertQualification), model.Alert.Qualification));
            cell.Add(CreateCaptionParagraph(L("SosAlert.SEnum:Qualification.Caption").ToUpper()));
            cell.Add(CreateDataParagraph(str));
            // A treated alert shows its treatment time converted to the configured zone; an
            // untreated one shows the "in treatment" label under the same caption.
            dt2 = model.Alert.TreatedOnUtc;
            if (dt2.HasValue)
            {
                dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(model.Alert.TreatedOnUtc, _timeZoneId);
                cell.Add(CreateCaptionParagraph(L("SosAlert.TreatedOnUtc.Caption").ToUpper()));
                dt2 = dt;
                DateTime dateTime = dt2.Value;
                cell.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.DateTime"))));
            }
            else
            {
                cell.Add(CreateCaptionParagraph(L("SosAlert.TreatedOnUtc.Caption").ToUpper()));
                cell.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.InTreatment")));
            }

            // The treated-by field is omitted entirely when no user is attached, rather than shown
            // empty.
            if (model.Alert.TreatedByUser != null)
            {
                cell.Add(CreateCaptionParagraph(L("SosAlert.TreatedByUserId.Caption")));
                cell.Add(CreateDataParagraph(model.Alert.TreatedByUser?.Name + " " + model.Alert.TreatedByUser?.Surname));
            }

            mainTable.AddCell(cell);
            // Third field column, holding flags that each show the localized Yes or No.
            cell = new Cell().SetPaddings(4f, 12f, 0f, 12f).SetBorder(Border.NO_BORDER).SetBorderRight(new SolidBorder(_lightBlue, 1f)).SetBorderBottom(new SolidBorder(_lightBlue, 1f));
            str = (model.Alert.ForcedClosure ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No"));
            cell.Add(CreateCaptionParagraph(L("SosAlert.ForcedClosure.Caption").ToUpper()));
            cell.Add(CreateDataParagraph(str));
            str = (model.Alert.NoncomplianceAlert ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No"));
            cell.Add(CreateCaptionParagraph(L("SosAlert.NoncomplianceAlert.Caption").ToUpper()));
            cell.Add(CreateDataParagraph(str));
            str = (model.Alert.Noncompliance ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No"));
            cell.Add(CreateCaptionParagraph(L("SosAlert.Noncompliance.Caption").ToUpper()));
            cell.Add(CreateDataParagraph(str));
            // The non-compliance alert number appears only when greater than zero; null or zero
            // leaves the field out.
            if (model.Alert.NoncomplianceAlertNo > 0)
            {
                str = model.Alert.NoncomplianceAlertNo.Value.ToString("N", _int_nfi);
                cell.Add(CreateCaptionParagraph(L("SosAlert.NoncomplianceAlertNo.Caption").ToUpper()));
                cell.Add(CreateDataParagraph(str));
            }

            mainTable.AddCell(cell);
            doc.Add(mainTable);
            // The opinion heading is always added, followed either by the converted HTML or by a
            // fixed "no opinion" text.
            doc.Add(CreateHeading1(L("SosAlert.Opinion.Caption")));
            if (model.AlertClobData.Opinion.IsPresent())
            {
                // The opinion is rich text: it is converted to iText elements, and each element is
                // given the shared Helvetica font and fixed point values through numeric property
                // ids before being added to the document.
                foreach (iText.Layout.Element.IElement item2 in PdfHtml.ConvertToElements(model.AlertClobData.Opinion))
                {
                    item2.SetProperty(20, _helvetica);
                    item2.SetProperty(24, UnitValue.CreatePointValue(10f));
                    item2.SetProperty(46, UnitValue.CreatePointValue(0f));
                    item2.SetProperty(44, UnitValue.CreatePointValue(4f));
                    item2.SetProperty(45, UnitValue.CreatePointValue(4f));
                    item2.SetProperty(43, UnitValue.CreatePointValue(8f));
                    // The document takes block elements, images and area breaks; other element
                    // kinds are skipped.
                    PdfHtml.AddTo(doc, item2);
                }
            }
            else
            {
                // Fallback paragraph shown when there is no opinion, with small side margins.
                doc.Add(new Paragraph().SetFontSize(10f).SetMarginLeft(4f).SetMarginRight(4f).SetMarginBottom(8f)
                    .Add(L("AlertReportBuilder.Txt.NoOpinion")));
            }

            // The forced-closure section, heading included, only appears when the flag is set and
            // a reason exists; a forced closure without a reason prints nothing here.
            if (model.Alert.ForcedClosure && model.AlertClobData.ForcedClosureReason.IsPresent())
            {
                doc.Add(CreateHeading1(L("SosAlert.ForcedClosure.Caption")));
                foreach (iText.Layout.Element.IElement item3 in PdfHtml.ConvertToElements(model.AlertClobData.ForcedClosureReason))
                {
                    item3.SetProperty(20, _helvetica);
                    item3.SetProperty(24, UnitValue.CreatePointValue(10f));
                    item3.SetProperty(46, UnitValue.CreatePointValue(0f));
                    item3.SetProperty(44, UnitValue.CreatePointValue(4f));
                    item3.SetProperty(45, UnitValue.CreatePointValue(4f));
                    // This last property receives 4 points here, whereas the opinion elements
                    // above receive 8 for the same id.
                    item3.SetProperty(43, UnitValue.CreatePointValue(4f));
                    PdfHtml.AddTo(doc, item3);
                }
            }
        }

        /// <summary>
        /// Imprime el origen del alerta
        /// </summary>
        private void PrintAlertOrigin(iText.Layout.Document doc, AlertReportModel model)
        {
            // Each rule result gets its own numbered heading and its own table, numbered from 1 in
            // list order.
            for (int i = 0; i < model.Alert.OriginInformation.Rules.Count; i++)
            {
                Peltafen.Compliance.Data.Rules.RuleResult item = model.Alert.OriginInformation.Rules[i];
                // The heading format receives the 1-based rule number, the data set display name
                // and the rule's count as arguments 0, 1 and 2.
                doc.Add(CreateHeading1(L("AlertReportBuilder.Lbl.AlertOrigin", i + 1, item.DataSetDisplayName, item.Count)));
                // An extra explanatory paragraph appears only for rules that carry an origin
                // operation.
                if (item.OriginOperation.IsPresent())
                {
                    doc.Add(CreateDataParagraph(L("OriginInformationView.OperationsTopMessage")));
                }

                // Column widths 10/45/45: record number, column label, value.
                Table table = new Table(UnitValue.CreatePercentArray(new float[3] { 10f, 45f, 45f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth().SetMarginBottom(12f);
                table.AddCell(CreateTableHeaderLeft(L("AlertReportBuilder.Lbl.AlertOrigin.Record")));
                table.AddCell(CreateTableHeaderCenter(L("AlertReportBuilder.Lbl.AlertOrigin.Column")));
                table.AddCell(CreateTableHeaderRight(L("AlertReportBuilder.Lbl.AlertOrigin.Value")));
                // Each record is laid out vertically, one row per column label; with 2 records and
                // 3 labels the table has 6 rows, and the record numbers "1" and "2" appear on rows
                // 1 and 4. Each record's Columns must have at least as many entries as there are
                // labels.
                for (int j = 0; j < item.Records.Count; j++)
                {
                    for (int k = 0; k < item.ColumnLabels.Count; k++)
                    {
                        // Only the first label row of a record shows the record number and the
                        // last label row's first cell gets the separator border; with a single
                        // label the k == 0 branch wins, so that cell gets no bottom border.
                        if (k == 0)
                        {
                            table.AddCell(CreateTableCell(Convert.ToString(j + 1)));
                        }
                        else if (k == item.ColumnLabels.Count - 1)
                        {
                            Cell cell = CreateTableCell("");
                            cell.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                            table.AddCell(cell);
                        }
                        else
                        {
                            table.AddCell(CreateTableCell(""));
                        }

                        // Label and value cells always get the bottom border, so every label row
                        // is underlined in those two columns.
                        Cell cell2 = CreateTableCell(item.ColumnLabels[k]);
                        cell2.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                        table.AddCell(cell2);
                        Cell cell3 = CreateTableCell(item.Records[j].Columns[k]);
                        cell3.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                        table.AddCell(cell3);
                    }
                }

                doc.Add(table);
            }
        }

        /// <summary>
        /// Imprime los acumuladores de la persona que se encontraban en el snapshot del alerta.
        /// </summary>
        private void PrintAlertSnapshotPersonAcumulators(iText.Layout.Document doc, AlertReportModel model)
        {
            // Returns without a heading when there is no snapshot or its accumulator list is null
            // or empty.
            if (model.Alert.Snapshot is null || (model.Alert.Snapshot.PersonAcumulators?.Count ?? 0) == 0)
            {
                return;
            }

            doc.Add(CreateHeading1(L("SosAlertSnapshot.PersonAcumulators")));
            // 25/75 outer table: each accumulator takes one row, with its description on the left
            // and its period data table on the right.
            Table outerTable = new Table(UnitValue.CreatePercentArray(new float[2] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth().SetMarginBottom(12f);
            foreach (SosAcumulatorSnapshot item2 in model.Alert.Snapshot.PersonAcumulators)
            {
                Cell cell = new Cell().SetPaddings(4f, 4f, 0f, 4f).SetBorder(Border.NO_BORDER);
                cell.Add(CreateCaptionParagraph(L("SosAcumulatorConfiguration.Caption")));
                cell.Add(CreateDataParagraph(item2.Name));
                cell.Add(CreateCaptionParagraph(L("SosAcumulatorConfiguration.SEnum:Business.Caption")));
                // Business label key is built from the enum member name, in the same way as the
                // qualification key.
                cell.Add(CreateDataParagraph(L("SosBusinesses." + Enum.GetName(typeof(SosBusinesses), item2.Business))));
                cell.Add(CreateCaptionParagraph(L("SosAcumulatorConfiguration.RiskLevel.Caption")));
                // The key ends with RiskLevel's string form, so a risk level of 2 looks up
                // "Lbl.RiskLevel.2" in the Globals source.
                cell.Add(CreateDataParagraph(LGlobals($"Lbl.RiskLevel.{item2.RiskLevel}")));
                outerTable.AddCell(cell);
                cell = new Cell().SetPaddings(4f, 0f, 0f, 4f).SetBorder(Border.NO_BORDER);
                // Nine equal columns; CreatePercentArray scales the widths by their sum, so nine
                // 11s become equal ninths of the full width.
                Table table = new Table(UnitValue.CreatePercentArray(new float[9] { 11f, 11f, 11f, 11f, 11f, 11f, 11f, 11f, 11f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();
                table.AddCell(CreateTableHeaderLeft(L("SosAcumulator.PeriodKind.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.StartOfPeriod.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.EndOfPeriod.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.Count.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.Total.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.Average.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.AnualAverage.Caption")));
                table.AddCell(CreateTableHeaderCenter(L("SosAcumulator.Maximum.Caption")));
                table.AddCell(CreateTableHeaderRight(L("SosAcumulator.Minimum.Caption")));
                // One row per period entry; the count uses the integer format and every amount
                // uses two decimals.
                foreach (SosAcumulatorSnapshotData datum in item2.Data)
                {
                    table.AddCell(CreateTableCell(datum.PeriodKind));
                    table.AddCell(CreateTableCell(datum.StartOfPeriod.ToString(LGlobals("Fmt.Date"))));
                    table.AddCell(CreateTableCell(datum.EndOfPeriod.ToString(LGlobals("Fmt.Date"))));
                    table.AddCell(CreateTableCell(datum.Count.ToString("N", _int_nfi)));
                    table.AddCell(CreateTableCell(datum.Total.ToString("N", _dec_nfi)));
                    table.AddCell(CreateTableCell(datum.Average.ToString("N", _dec_nfi)));
                    table.AddCell(CreateTableCell(datum.AnualAverage.ToString("N", _dec_nfi)));
                    table.AddCell(CreateTableCell(datum.Maximum.ToString("N", _dec_nfi)));
                    table.AddCell(CreateTableCell(datum.Minimum.ToString("N", _dec_nfi)));
                }

                cell.Add(table);
                outerTable.AddCell(cell);
            }

            doc.Add(outerTable);
        }

        /// <summary>
        /// Imprime las traceas de sistema del alerta.
        /// </summary>
        private void PrintAlertSystemLog(iText.Layout.Document doc, AlertReportModel model)
        {
            // Nothing is printed, not even the heading, when the alert has no system logs.
            if (model.Alert.SystemLogs.Count == 0)
            {
                return;
            }

            doc.Add(CreateHeading1(L("SosAlertSystemLog.Caption")));
            // Three equal columns: time, user, log data.
            Table table = new Table(UnitValue.CreatePercentArray(new float[3] { 33.333332f, 33.333332f, 33.333332f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                .SetMarginBottom(12f);
            table.AddCell(CreateTableHeaderLeft(L("SosAlertSystemLog.Col.CreationTime")));
            table.AddCell(CreateTableHeaderCenter(L("SosAlertSystemLog.Col.CreatorUserId")));
            table.AddCell(CreateTableHeaderRight(L("SosAlertSystemLog.Col.LogData")));
            // Rows are sorted by creation time ascending whatever order the list has; OrderBy is
            // stable, so entries with equal times keep their original order.
            foreach (SosAlertSystemLogDto item in model.Alert.SystemLogs.OrderBy((SosAlertSystemLogDto x) => x.CreationTime))
            {
                // Fecha
                var dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(item.CreationTime, _timeZoneId);
                // Each log time is converted to the configured zone; .Value requires the
                // conversion to give a date.
                Cell cell = CreateTableCell(dt.Value.ToString(LGlobals("Fmt.DateTime")));
                cell.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                table.AddCell(cell);

                // Usuario
                cell = CreateTableCell((item.CreatorUser != null) ? item.CreatorUser.Name + " " + item.CreatorUser.Surname : "");
                // Every cell in a log row gets the same light gray bottom border, so rows are
                // separated across all three columns.
                cell.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                table.AddCell(cell);

                // Datos del log
                if (item.LogData.IsPresent())
                {
                    // HTML log data needs a hand-built cell, since CreateTableCell only takes
                    // plain text; this cell therefore sets its own padding and bottom border to
                    // match the others.
                    cell = new Cell().SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER).SetBorderBottom(new SolidBorder(_lightGray, 1f));
                    foreach (iText.Layout.Element.IElement item2 in PdfHtml.ConvertToElements(item.LogData))
                    {
                        // Log fragments get the shared font and 8 pt values through numeric
                        // property ids, matching the size of the plain table cells.
                        item2.SetProperty(20, _helvetica);
                        item2.SetProperty(24, UnitValue.CreatePointValue(8f));
                        item2.SetProperty(46, UnitValue.CreatePointValue(0f));
                        item2.SetProperty(43, UnitValue.CreatePointValue(4f));
                        PdfHtml.AddTo(cell, item2);
                    }

                    table.AddCell(cell);
                }
                else
                {
                    // An empty cell still gets the bottom border, so a row without log data keeps
                    // the separator line.
                    cell = CreateTableCell("");
                    cell.SetBorderBottom(new SolidBorder(_lightGray, 1f));
                    table.AddCell(cell);
                }
            }

            doc.Add(table);
        }

        private void PrintAttahments(iText.Layout.Document doc, AlertReportModel model)
        {
            // Skips the whole section, heading included, when there are no attachments.
            if (model.AlertAttachments.Count == 0)
            {
                return;
            }

            doc.Add(CreateHeading1(L("AlertReportBuilder.Lbl.AlertAttachment")));
            // Two equal columns: plain-text description and HTML notes; unlike the system log,
            // these rows have no separator borders.
            Table table = new Table(UnitValue.CreatePercentArray(new float[2] { 50f, 50f })).SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth()
                .SetMarginBottom(12f);
            table.AddCell(CreateTableHeaderLeft(L("AlertReportBuilder.Lbl.AlertAttachment.Description")));
            table.AddCell(CreateTableHeaderRight(L("AlertReportBuilder.Lbl.AlertAttachment.Notes")));
            foreach (SosAlertAttachmentDto item in model.AlertAttachments)
            {
                table.AddCell(CreateTableCell(item.Description));
                // Notes are converted from HTML into a hand-built cell with the same padding as a
                // plain cell; missing notes give an empty cell so the row stays two cells wide.
                if (item.Notes.IsPresent())
                {
                    Cell cell = new Cell().SetPaddings(4f, 4f, 4f, 4f).SetBorder(Border.NO_BORDER);
                    foreach (iText.Layout.Element.IElement item2 in PdfHtml.ConvertToElements(item.Notes))
                    {
                        item2.SetProperty(20, _helvetica);
                        item2.SetProperty(24, UnitValue.CreatePointValue(8f));
                        item2.SetProperty(46, UnitValue.CreatePointValue(0f));
                        item2.SetProperty(43, UnitValue.CreatePointValue(4f));
                        PdfHtml.AddTo(cell, item2);
                    }

                    table.AddCell(cell);
                }
                else
                {
                    table.AddCell(CreateTableCell(""));
                }
            }

            doc.Add(table);
        }

        /// <summary>
        /// Imprime los datos de Person, Customer y Account que se encuentran asociados al alerta.
        /// </summary>
        private void PrintPersonData(iText.Layout.Document doc, AlertReportModel model)
        {
            // The section heading is the person's name, followed by a 25/75 table: identity and
            // risk on the left, and customer, address, structure, account and history blocks
            // stacked in the right cell.
            doc.Add(CreateHeading1(model.Alert.Person.Name));
            Table table = new Table(UnitValue.CreatePercentArray(new float[2] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                .SetMarginBottom(12f);
            Cell cell = new Cell().SetPaddings(4f, 4f, 0f, 4f).SetBorder(Border.NO_BORDER);
            // IdentificationType must be set, because its Name is read without a null check.
            string str = model.Alert.Person.IdentificationType.Name + " " + model.Alert.Person.Identification;
            cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.Identification")));
            cell.Add(CreateDataParagraph(str));
            if (model.Alert.Person.IdTributaria.IsPresent())
            {
                cell.Add(CreateCaptionParagraph(LPeople("Person.Lbl.IdTributaria")));
                cell.Add(CreateDataParagraph(model.Alert.Person.IdTributaria));
            }

            // Three-way choice: natural person, legal person, otherwise the "unknown" label.
            str = ((model.Alert.Person.PersonType == PersonType.PersonaFisica) ? LPeople("PersonType.PersonaFisica") : ((model.Alert.Person.PersonType == PersonType.PersonaJuridica) ? LPeople("PersonType.PersonaJuridica") : LPeople("PersonType.Unknown")));
            cell.Add(CreateCaptionParagraph(LPeople("Person.Lbl.PersonType")));
            cell.Add(CreateDataParagraph(str));
            if (model.Alert.Person.EmpresaTrans != null)
            {
                cell.Add(CreateCaptionParagraph(LPeople("Person.Lbl.EmpresaTransId")));
                cell.Add(CreateDataParagraph(model.Alert.Person.EmpresaTrans.Name));
            }

            if (model.Alert.Person.SucursalTrans != null)
            {
                cell.Add(CreateCaptionParagraph(LPeople("Person.Lbl.SucursalTransId")));
                cell.Add(CreateDataParagraph(model.Alert.Person.SucursalTrans.Name));
            }

            // The risk caption always appears; the gauge is only drawn when there is a customer
            // with a total weighting, otherwise a "no risk" text follows.
            cell.Add(CreateCaptionParagraph(LPeople("Person.Lbl.RiskEvaluation")));
            if (model.Customer != null && model.Customer.RiskAssessmentPonderacionTotal.HasValue)
            {
                PdfDocument pdfDocument = doc.GetPdfDocument();
                // The gauge is drawn against this PDF document in a 75 by 75 point box, labelled
                // with the integer-formatted total and given the same total as a double.
                KnobGauge gauge = new KnobGauge(new Rectangle(75f, 75f), pdfDocument, model.Customer.RiskAssessmentPonderacionTotal.Value.ToString("N", _int_nfi) + "", Convert.ToDouble(model.Customer.RiskAssessmentPonderacionTotal.Value));
                // An empty data paragraph puts its 8 pt bottom margin between the caption and the
                // gauge image.
                cell.Add(CreateDataParagraph(""));
                cell.Add(new iText.Layout.Element.Image(gauge.Draw()));
            }
            else
            {
                cell.Add(CreateDataParagraph(LPeople("Person.Lbl.NoRisk")));
            }

            table.AddCell(cell);
            // Right-hand cell with no right padding; every block added to it below is optional.
            cell = new Cell().SetPaddings(4f, 0f, 0f, 4f).SetBorder(Border.NO_BORDER);
            if (model.Customer != null)
            {
                cell.Add(CreateHeading1(LPeople("Customer.Title.CustomerInfo")));
                // Customer details in two equal columns; some fields depend on whether the person
                // is natural or legal.
                Table table2 = new Table(UnitValue.CreatePercentArray(new float[2] { 50f, 50f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth().SetMarginBottom(12f);
                Cell cell2 = new Cell().SetPaddings(4f, 4f, 0f, 4f).SetBorder(Border.NO_BORDER);
                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Ph.PrimerNombre")));
                // First name and paternal surname always take a line, showing the "not available"
                // placeholder when missing.
                cell2.Add(model.Customer.PrimerNombre.IsPresent() ? CreateDataParagraph(model.Customer.PrimerNombre) : CreateNotAvailableParagraph());
                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Ph.ApellidoPaterno")));
                cell2.Add(model.Customer.ApellidoPaterno.IsPresent() ? CreateDataParagraph(model.Customer.ApellidoPaterno) : CreateNotAvailableParagraph());
                // Birth date, nationality and politically-exposed flag are shown only for natural
                // persons.
                if (model.Alert.Person.PersonType == PersonType.PersonaFisica)
                {
                    if (model.Customer.FechaNacimiento.HasValue)
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.FechaNacimiento").ToUpper()));
                        DateTime? dt = model.Customer.FechaNacimiento;
                        DateTime dateTime = dt.Value;
                        cell2.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.Date"))));
                    }

                    if (model.Customer.Nacionalidad != null)
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.NacionalidadId").ToUpper()));
                        cell2.Add(CreateDataParagraph(model.Customer.Nacionalidad.Name));
                    }

                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.EsPep").ToUpper()));
                    // Comparing the nullable flag to true makes both null and false print as "No".
                    cell2.Add(CreateDataParagraph((model.Customer.EsPep == true) ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));
                }

                // Incorporation date and registration number are shown only for legal persons, and
                // only when present.
                if (model.Alert.Person.PersonType == PersonType.PersonaJuridica)
                {
                    if (model.Customer.FechaConstitucionSociedad.HasValue)
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.FechaConstitucionSociedad").ToUpper()));
                        DateTime? dt = model.Customer.FechaConstitucionSociedad;
                        DateTime dateTime = dt.Value;
                        cell2.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.Date"))));
                    }

                    if (model.Customer.NumeroInscripcion.IsPresent())
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.NumeroInscripcion").ToUpper()));
                        cell2.Add(CreateDataParagraph(model.Customer.NumeroInscripcion));
                    }
                }

                // Both e-mail fields share the same caption, so a customer with two addresses
                // shows the caption twice.
                if (model.Customer.Email1.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.Email").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Email1));
                }

                if (model.Customer.Email2.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.Email").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Email2));
                }

                if (model.Customer.FechaIngreso.HasValue)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.FechaIngreso").ToUpper()));
                    DateTime? dt = model.Customer.FechaIngreso;
                    DateTime dateTime = dt.Value;
                    cell2.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.Date"))));
                }

                if (model.Customer.Actividad != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.ActividadId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Actividad.Description));
                }

                if (model.Customer.CondicionFiscal != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.CondicionFiscalId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.CondicionFiscal.Description));
                }

                if (model.Customer.Ocupacion != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.OcupacionId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Ocupacion.Description));
                }

                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.PerfilTransaccional").ToUpper()));
                // A missing transactional profile prints as zero with two decimals, such as "0,00"
                // when "," is the decimal separator.
                cell2.Add(CreateDataParagraph((model.Customer.PerfilTransaccional ?? 0m).ToString("N", _dec_nfi)));
                table2.AddCell(cell2);
                // Second customer column; mirrors the first, with second name and maternal surname
                // as fixed lines.
                cell2 = new Cell().SetPaddings(4f, 0f, 0f, 4f).SetBorder(Border.NO_BORDER);
                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Ph.SegundoNombre")));
                cell2.Add(model.Customer.SegundoNombre.IsPresent() ? CreateDataParagraph(model.Customer.SegundoNombre) : CreateNotAvailableParagraph());
                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Ph.ApellidoMaterno")));
                cell2.Add(model.Customer.ApellidoMaterno.IsPresent() ? CreateDataParagraph(model.Customer.ApellidoMaterno) : CreateNotAvailableParagraph());
                if (model.Alert.Person.PersonType == PersonType.PersonaFisica)
                {
                    if (model.Customer.LugarNacimiento.IsPresent())
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.LugarNacimiento").ToUpper()));
                        cell2.Add(CreateDataParagraph(model.Customer.LugarNacimiento));
                    }

                    if (model.Customer.Sexo != null)
                    {
                        cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.SexoId").ToUpper()));
                        cell2.Add(CreateDataParagraph(model.Customer.Sexo.Description));
                    }
                }

                // The registration date is shown only for legal persons that have one.
                if (model.Alert.Person.PersonType == PersonType.PersonaJuridica && model.Customer.FechaInscripcion.HasValue)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.FechaInscripcion").ToUpper()));
                    DateTime? dt = model.Customer.FechaInscripcion;
                    DateTime dateTime = dt.Value;
                    cell2.Add(CreateDataParagraph(dateTime.ToString(LGlobals("Fmt.Date"))));
                }

                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.EsSujetoObligado").ToUpper()));
                // As with the politically-exposed flag, null prints as "No".
                cell2.Add(CreateDataParagraph((model.Customer.EsSujetoObligado == true) ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));
                if (model.Customer.TipoSujetoObligado != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.TipoSujetoObligado").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.TipoSujetoObligado.Description));
                }

                if (model.Customer.Phone1.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.Phone").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Phone1));
                }

                if (model.Customer.Phone2.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.Phone").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Phone2));
                }

                if (model.Customer.CondicionLaboral != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.CondicionLaboralId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.CondicionLaboral.Description));
                }

                if (model.Customer.OficialCuentaUser != null)
                {
                    cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.OficialCuentaUserId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.OficialCuentaUser.Name + " " + model.Customer.OficialCuentaUser.Surname));
                }

                cell2.Add(CreateCaptionParagraph(LPeople("Customer.Lbl.PerfilDocumental").ToUpper()));
                // A missing documentary profile prints as zero with two decimals, like the
                // transactional profile.
                cell2.Add(CreateDataParagraph((model.Customer.PerfilDocumental ?? 0m).ToString("N", _dec_nfi)));
                table2.AddCell(cell2);
                cell.Add(table2);
            }

            // Address block appears only when the person has addresses; all five columns get equal
            // width.
            if (model.Domicilios.Count > 0)
            {
                cell.Add(CreateHeading1(LPeople("Person.Tab.Domicilios")));
                Table table3 = new Table(UnitValue.CreatePercentArray(new float[5] { 20f, 20f, 20f, 20f, 20f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                    .SetMarginBottom(12f);
                table3.AddCell(CreateTableHeaderLeft(LPeople("Domicilio.Col.Calle")));
                table3.AddCell(CreateTableHeaderCenter(LPeople("Domicilio.Col.CalleNumero")));
                table3.AddCell(CreateTableHeaderCenter(LPeople("Domicilio.Col.Tipo")));
                table3.AddCell(CreateTableHeaderCenter(LPeople("Domicilio.Col.Principal")));
                table3.AddCell(CreateTableHeaderRight(LPeople("Domicilio.Col.Geo")));
                foreach (DomicilioDto domicilio in model.Domicilios)
                {
                    // The last column joins postal code, locality, province and country and trims
                    // only the ends; the parentheses are always present, so a missing postal code
                    // gives "()", and a missing middle part leaves two adjacent spaces.
                    str = $"({domicilio.CodigoPostal}) {domicilio.Localidad} {domicilio.Provincia?.Name} {domicilio.Pais?.Name}".Trim();
                    table3.AddCell(CreateTableCell(domicilio.Calle));
                    table3.AddCell(CreateTableCell(domicilio.CalleNumero));
                    // Work addresses and legal addresses get their own labels; every other type is
                    // shown as personal.
                    table3.AddCell(CreateTableCell((domicilio.Tipo == DomicilioType.PersonaFisicaLaboral) ? LPeople("DomicilioType.Laboral") : ((domicilio.Tipo == DomicilioType.PersonaJuridicaLegal) ? LPeople("DomicilioType.Legal") : LPeople("DomicilioType.Personal"))));
                    table3.AddCell(CreateTableCell(domicilio.Principal ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));
                    table3.AddCell(CreateTableCell(str));
                }

                cell.Add(table3);
            }

            if (model.CorporateStructure.Count > 0)
            {
                cell.Add(CreateHeading1(LPeople("Person.Tab.CorporateStructure")));
                // Six 16s are scaled by their sum, giving six equal columns across the full width.
                Table table4 = new Table(UnitValue.CreatePercentArray(new float[6] { 16f, 16f, 16f, 16f, 16f, 16f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                    .SetMarginBottom(12f);
                table4.AddCell(CreateTableHeaderLeft(LPeople("CorporateStructure.RelatedPersonId.Caption")));
                table4.AddCell(CreateTableHeaderCenter(LPeople("CorporateStructure.TipoNominaId.Caption")));
                table4.AddCell(CreateTableHeaderCenter(LPeople("CorporateStructure.CantidadAcciones.Caption")));
                table4.AddCell(CreateTableHeaderCenter(LPeople("CorporateStructure.CantidadCuotas.Caption")));
                table4.AddCell(CreateTableHeaderCenter(LPeople("CorporateStructure.PorcentajeCapital.Caption")));
                table4.AddCell(CreateTableHeaderRight(LPeople("CorporateStructure.PorcentajeVotos.Caption")));
                // Only top-level entries, those without a ParentId, are listed; nested entries are
                // left out.
                foreach (CorporateStructureDto item3 in model.CorporateStructure.Where((CorporateStructureDto x) => !x.ParentId.HasValue))
                {
                    table4.AddCell(CreateTableCell(item3.RelatedPerson.Name));
                    table4.AddCell(CreateTableCell(item3.TipoNomina.Description));
                    // Missing quantities and percentages print the literal "0" rather than a
                    // formatted zero, so they show no decimals.
                    table4.AddCell(CreateTableCell(item3.CantidadAcciones.HasValue ? item3.CantidadAcciones.Value.ToString("N", _int_nfi) : "0"));
                    table4.AddCell(CreateTableCell(item3.CantidadCuotas.HasValue ? item3.CantidadCuotas.Value.ToString("N", _int_nfi) : "0"));
                    table4.AddCell(CreateTableCell(item3.PorcentajeCapital.HasValue ? item3.PorcentajeCapital.Value.ToString("N", _dec_nfi) : "0"));
                    table4.AddCell(CreateTableCell(item3.PorcentajeVotos.HasValue ? item3.PorcentajeVotos.Value.ToString("N", _dec_nfi) : "0"));
                }

                cell.Add(table4);
            }

            // Accounts linked to the person, five equal columns, added only when there are any.
            if (model.Cuentas.Count > 0)
            {
                cell.Add(CreateHeading1(L("SosAlert.Tab.CuentasViewer")));
                Table table5 = new Table(UnitValue.CreatePercentArray(new float[5] { 20f, 20f, 20f, 20f, 20f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                    .SetMarginBottom(12f);
                table5.AddCell(CreateTableHeaderLeft(L("SosCuenta.NumeroCuenta.Caption")));
                table5.AddCell(CreateTableHeaderCenter(L("SosCuenta.TipoCuentaId.Caption")));
                table5.AddCell(CreateTableHeaderCenter(L("SosCuentaPerson.TipoRelacionId.Caption")));
                table5.AddCell(CreateTableHeaderCenter(L("SosCuentaPerson.TipoFirmanteId.Caption")));
                table5.AddCell(CreateTableHeaderRight(L("SosCuenta.LastActivity.Caption")));
                foreach (SosCuentaPersonDto cuenta in model.Cuentas)
                {
                    table5.AddCell(CreateTableCell(cuenta.Cuenta.NumeroCuenta));
                    table5.AddCell(CreateTableCell(cuenta.Cuenta.TipoCuenta.Description));
                    table5.AddCell(CreateTableCell(cuenta.TipoRelacion.Description));
                    // A missing signer type yields an empty cell, since CreateTableCell turns null
                    // into an empty string.
                    table5.AddCell(CreateTableCell(cuenta.TipoFirmante?.Description));
                    // Última actividad.
                    var dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(cuenta.Cuenta.LastActivity, _timeZoneId);
                    // ConvertFromUtc gives null when there is no last activity date, and the
                    // null-conditional chain then leaves the cell empty.
                    table5.AddCell(CreateTableCell(dt?.ToString(LGlobals("Fmt.DateTime")) ?? ""));
                }

                cell.Add(table5);
            }

            // The person's alert history, five equal columns, added only when there is any.
            if (model.AlertHistory.Count > 0)
            {
                cell.Add(CreateHeading1(LPeople("Person.Tab.AlertHistory")));
                Table table6 = new Table(UnitValue.CreatePercentArray(new float[5] { 20f, 20f, 20f, 20f, 20f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                    .SetMarginBottom(12f);
                table6.AddCell(CreateTableHeaderLeft(L("SosAlert.AlertNo.Caption")));
                table6.AddCell(CreateTableHeaderCenter(L("SosAlert.AlertConfigurationId.Caption")));
                table6.AddCell(CreateTableHeaderCenter(L("SosAlert.CreatedOnUtc.Caption")));
                table6.AddCell(CreateTableHeaderCenter(L("SosAlert.TreatedOnUtc.Caption")));
                table6.AddCell(CreateTableHeaderRight(L("SosAlert.SEnum:Qualification.Caption")));
                foreach (SosAlertDto alert in model.AlertHistory)
                {
                    table6.AddCell(CreateTableCell(alert.AlertNo.ToString("N", _int_nfi)));
                    table6.AddCell(CreateTableCell(alert.AlertConfiguration.Name));
                    // Creación.
                    var dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(alert.CreatedOnUtc, _timeZoneId);
                    // History creation times use .Value, while the treatment time below falls back
                    // to an empty cell when missing.
                    table6.AddCell(CreateTableCell(dt.Value.ToString(LGlobals("Fmt.DateTime"))));
                    // Tratamiento
                    dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(alert.TreatedOnUtc, _timeZoneId);
                    table6.AddCell(CreateTableCell(dt?.ToString(LGlobals("Fmt.DateTime")) ?? ""));
                    // Calificación
                    str = L("SosAlertQualification." + Enum.GetName(typeof(SosAlertQualification), alert.Qualification));
                    table6.AddCell(CreateTableCell(str));
                }

                cell.Add(table6);
            }

            // The right cell is added only after every optional block has been appended to it,
            // completing the single row of the table.
            table.AddCell(cell);
            doc.Add(table);
        }

        /// <summary>
        /// Imprime los datos del flujo de trabajo asociado al alerta.
        /// </summary>
        private void PrintWorkflowFile(iText.Layout.Document doc, AlertReportModel model)
        {
            // Nothing is printed when the alert has no workflow instance.
            if (model.WorkflowInstance is null)
            {
                return;
            }

            doc.Add(CreateHeading1(L("SosAlert.Tab.WorkflowFile")));
            // 25/75 table: the instance summary on the left, one block per job on the right.
            Table table = new Table(UnitValue.CreatePercentArray(new float[2] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                .SetMarginBottom(12f);
            Cell cell = new Cell().SetPaddings(4f, 4f, 0f, 4f).SetBorder(Border.NO_BORDER);
            // The instance creation time is always shown, converted to the configured zone.
            var dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(model.WorkflowInstance.CreatedOnUtc, _timeZoneId);
            cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.CreatedOn").ToUpper()));
            cell.Add(CreateDataParagraph(dt.Value.ToString(LGlobals("Fmt.DateTime"))));
            if (model.WorkflowInstance.CreatedByUser != null)
            {
                cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.CreatedBy")));
                cell.Add(CreateDataParagraph(model.WorkflowInstance.CreatedByUser.Name + " " + model.WorkflowInstance.CreatedByUser.Surname));
            }

            // A closed instance shows its close time, the closing user when known and the "closed"
            // treatment label; otherwise only the "ongoing" label is shown.
            if (model.WorkflowInstance.ClosedOnUtc.HasValue)
            {
                dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(model.WorkflowInstance.ClosedOnUtc, _timeZoneId);
                cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.ClosedOn").ToUpper()));
                cell.Add(CreateDataParagraph(dt.Value.ToString(LGlobals("Fmt.DateTime"))));
                if (model.WorkflowInstance.ClosedByUser != null)
                {
                    cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.ClosesBy")));
                    cell.Add(CreateDataParagraph(model.WorkflowInstance.ClosedByUser.Name + " " + model.WorkflowInstance.ClosedByUser.Surname));
                }

                cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.Treatment").ToUpper()));
                cell.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.Treatment.Closed")));
            }
            else
            {
                cell.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.Treatment").ToUpper()));
                cell.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.Treatment.OnGoing")));
            }

            table.AddCell(cell);
            // Right-hand cell collecting one dated heading and a two-column table per job, in the
            // order the Jobs list has.
            cell = new Cell().SetPaddings(4f, 0f, 0f, 4f).SetBorder(Border.NO_BORDER);
            foreach (JobDto job in model.Jobs)
            {
                dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(job.CreatedOnUtc, _timeZoneId);
                // Each job block is headed by its creation time, converted and formatted as date
                // and time.
                cell.Add(CreateHeading1(dt.Value.ToString(LGlobals("Fmt.DateTime"))));
                Table table2 = new Table(UnitValue.CreatePercentArray(new float[2] { 50f, 50f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth()
                    .SetMarginBottom(12f);
                Cell cell2 = new Cell().SetPaddings(4f, 4f, 0f, 4f).SetBorder(Border.NO_BORDER);
                cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.OrganizationUnit")));
                cell2.Add(CreateDataParagraph(job.AssignedOU.DisplayName));
                // A job without an expiration date shows the "not available" placeholder; one with
                // a date shows only the date part after conversion.
                dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(job.ExpirationDate, _timeZoneId);
                cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.ExpirationDate")));
                cell2.Add(dt.HasValue ? CreateDataParagraph(dt.Value.ToString(LGlobals("Fmt.Date"))) : CreateNotAvailableParagraph());
                table2.AddCell(cell2);
                // Second job column: the assigned user and the assignee, each falling back to the
                // "not available" placeholder.
                cell2 = new Cell().SetPaddings(4f, 4f, 0f, 0f).SetBorder(Border.NO_BORDER);
                cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.AssignedUser")));
                cell2.Add((job.AssignedUser != null) ? CreateDataParagraph(job.AssignedUser.Name + " " + job.AssignedUser.Surname) : CreateNotAvailableParagraph());
                cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.AssigneeUser")));
                cell2.Add((job.AssigneeUser != null) ? CreateDataParagraph(job.AssigneeUser.Name + " " + job.AssigneeUser.Surname) : CreateNotAvailableParagraph());
                table2.AddCell(cell2);
                // Treatment row spanning both job columns.
                cell2 = new Cell(1, 2).SetPaddings(4f, 0f, 0f, 4f).SetBorder(Border.NO_BORDER);
                cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowInstance.Treatment").ToUpper()));
                // Checked in order: a returned job is shown as returned even if treated; an
                // untreated job reads "in progress" unless postponed, when its postponement date
                // is shown; a treated job shows the user and time. Since the last test is the
                // opposite of the two before it, a job that is not returned always matches one
                // branch.
                if (job.Returned)
                {
                    cell2.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.Returned")));
                }
                else if (job.TreatedByUser == null && job.State != JobState.PostPoned)
                {
                    cell2.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.InProgress")));
                }
                else if (job.TreatedByUser == null && job.State == JobState.PostPoned)
                {
                    dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(job.PosponedTo, _timeZoneId);
                    // The postponement time is converted to the configured zone and passed
                    // unformatted, so the localized text's placeholder decides how it is
                    // formatted.
                    cell2.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.PosponedTo", dt.Value)));
                }
                else if (job.TreatedByUser != null)
                {
                    dt = Abp.Timing.Timezone.TimezoneHelper.ConvertFromUtc(job.TreatedOnUtc, _timeZoneId);
                    // The format receives the treating user's full name and the converted
                    // treatment time as arguments 0 and 1.
                    cell2.Add(CreateDataParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.Treated", job.TreatedByUser.Name + " " + job.TreatedByUser.Surname, dt.Value)));
                }

                // An optional HTML comment is converted into elements and appended to the
                // treatment cell under its own caption.
                if (job.Comment.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(L("AlertReportBuilder.Lbl.WorkflowFile.Comment").ToUpper()));
                    foreach (iText.Layout.Element.IElement item in PdfHtml.ConvertToElements(job.Comment))
                    {
                        // Comment fragments get the shared font and 10 pt values through numeric
                        // property ids, matching the size of data paragraphs.
                        item.SetProperty(20, _helvetica);
                        item.SetProperty(24, UnitValue.CreatePointValue(10f));
                        item.SetProperty(46, UnitValue.CreatePointValue(0f));
                        item.SetProperty(43, UnitValue.CreatePointValue(4f));
                        PdfHtml.AddTo(cell2, item);
                    }
                }

                table2.AddCell(cell2);
                cell.Add(table2);
            }

            // As in the person section, the right cell goes into the table only after every job
            // block has been added.
            table.AddCell(cell);
            doc.Add(table);
        }
    }
}
