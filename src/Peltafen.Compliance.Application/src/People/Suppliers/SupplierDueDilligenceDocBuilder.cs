/*
 * Builds a supplier due-diligence report as a PDF in memory with iText and returns the finished
 * bytes. BuildDocument sets up a writer over a MemoryStream and registers a page-start handler
 * built from the logo path. It then calls the section printers in a fixed order, each appending to
 * the same Document; list sections are skipped when their collection is empty. Page numbering runs
 * after all content is in, using one timestamp captured before numbering starts, and closing the
 * document flushes the PDF into the stream. Stored UTC dates are converted into the configured
 * time zone before formatting, and labels come from the "People" localization source unless
 * "Globals" is named.
 */
using System;
using System.IO;
using System.Linq;
using Abp.Localization;
using Abp.Timing;
using Abp.Timing.Timezone;
using iText.IO.Image;
using iText.Kernel.Events;
using iText.Kernel.Colors;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using Peltafen.Compliance.Data.DynamicForms;
using Peltafen.Compliance.People.DueDilligence;
using Peltafen.Compliance.People.Structures;
using Peltafen.Compliance.Pdf;

namespace Peltafen.Compliance.People.Suppliers;

/// <summary>
/// Turns a SupplierDueDilligenceDocModel into PDF bytes, using the layout and localization helpers
/// it inherits from DocBuilder.
/// </summary>
internal class SupplierDueDilligenceDocBuilder : DocBuilder
{
    /// <summary>
    /// Path handed to the page-start event handler for every document this builder produces; the
    /// constructor rejects null or whitespace.
    /// </summary>
    private readonly string _logoPath;
    /// <summary>
    /// Time zone identifier used both for the paging timestamp and for every stored UTC date
    /// printed in the sections.
    /// </summary>
    private readonly string _timeZoneId;

    /// <summary>
    /// Both string arguments are required, and invalid values fail here instead of during a later
    /// build.
    /// </summary>
    public SupplierDueDilligenceDocBuilder(ILocalizationManager localizationManager, string logoPath, string timeZoneId) : base(localizationManager)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            throw new ArgumentException($"'{nameof(logoPath)}' cannot be null or whitespace.", nameof(logoPath));
        }

        if (string.IsNullOrWhiteSpace(timeZoneId))
        {
            throw new ArgumentException($"'{nameof(timeZoneId)}' cannot be null or whitespace.", nameof(timeZoneId));
        }

        _logoPath = logoPath;
        _timeZoneId = timeZoneId;

        // One-argument L(key) calls resolve against this source, while the two-argument form such
        // as L("Globals", key) picks the source explicitly.
        LocalizationSourceName = "People";
    }

    /// <summary>
    /// Throws ArgumentNullException on a null model. Each call creates its own stream, writer and
    /// document, so no PDF state carries over between calls.
    /// </summary>
    public byte[] BuildDocument(SupplierDueDilligenceDocModel model)
    {
        if (model is null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        // The using declaration disposes the stream only when the method exits, after ToArray has
        // already copied the bytes.
        using var stream = new MemoryStream();
        var handler = new DefaultEventHandler(_logoPath);

        var writer = new PdfWriter(stream);
        // Keeps the MemoryStream open when the document is closed, so its contents can still be
        // read afterwards.
        writer.SetCloseStream(false);
        var pdf = new PdfDocument(writer);
        // The handler is attached before any content is added, so it receives the start event for
        // the first page as well as every later one.
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, handler);
        SetCatalog(pdf, L("Supplier.DDDoc.Subject"));
        var doc = CreateDefaultDocument(pdf);

        // The call order fixes the order of sections in the PDF. Every printer writes straight
        // into doc, so reordering these lines reorders the report.
        PrintHeader(doc, model);
        PrintSupplier(doc, model);
        PrintSupplierBankAccounts(doc, model);
        PrintSupplierCorporateStructure(doc, model);
        PrintSupplierDocuments(doc, model);
        PrintSupplierDomicilios(doc, model);
        PrintSupplierDueDilligenceHistory(doc, model);
        PrintSupplierDynamicFormData(doc, model);

        // Captured once so every page shows the same generation time. Clock.Now is normalised to
        // UTC first because ConvertFromUtc expects a UTC input.
        var now = TimezoneHelper.ConvertFromUtc(Clock.Now.ToUniversalTime(), _timeZoneId);

        // Runs after every section has been added, so the pages it numbers already hold all the
        // content. The lambda formats the localized paging text from the fixed timestamp, the
        // current page and the page count.
        PageNumbering(pdf, doc, (page, pages) =>
        {
            return L(
                "Supplier.DDDoc.Paging",
                now,
                page, pages
            );
        });

        // Closing finishes and flushes the PDF into the stream. Reading the stream before this
        // point would yield an incomplete file.
        doc.Close();

        stream.Position = 0;

        // ToArray copies the whole buffer no matter where Position stands.
        return stream.ToArray();
    }

    /// <summary>
    /// Draws a one-column table of two stacked cells that form a banner: a filled title cell with a
    /// rounded top-left corner, and a body cell with left, right and bottom borders in the same
    /// colour.
    /// </summary>
    private void PrintHeader(Document doc, SupplierDueDilligenceDocModel model)
    {
        var table = new Table(1)
            .SetMarginBottom(12)
            .SetBorder(Border.NO_BORDER)
            .UseAllAvailableWidth();

        var cell = new Cell()
            .SetPaddings(4, 12, 4, 12)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTopLeftRadius(new BorderRadius(8f))
            .SetBackgroundColor(ColorLightBlue)
            .Add(new Paragraph()
                .SetFontSize(18)
                .SetFontColor(ColorConstants.WHITE)
                .Add(L("Supplier.DDDoc.Subject"))
            );

        table.AddCell(cell);

        cell = new Cell()
            .SetPaddings(4, 12, 0, 12)
            .SetBorder(Border.NO_BORDER)
            .SetBorderLeft(new SolidBorder(ColorLightBlue, 1f))
            .SetBorderRight(new SolidBorder(ColorLightBlue, 1f))
            .SetBorderBottom(new SolidBorder(ColorLightBlue, 1f));

        // Only Approved yields the approved label; every other enum value prints the Rejected
        // label.
        var result = model.Supplier.DueDilligenceProcessResult == DueDilligenceProcessResult.Approved ? L("DueDilligenceProcessResult.Approved") : L("DueDilligenceProcessResult.Rejected");

        cell.Add(CreateCaptionParagraph(L("Supplier.DDDoc.Heading.Result")));
        cell.Add(CreateDataParagraph(result));

        // The step history table appears only when a current process is supplied; the result line
        // above prints either way.
        if (model.DueDilligenceProcess is not null)
        {
            cell.Add(CreateHeading2(L("DueDilligenceProcessStep.Caption")));

            // Four equal columns filled row by row, so each step must add exactly four cells to
            // keep rows aligned.
            var table2 = new Table(UnitValue.CreatePercentArray(new float[] { 25, 25, 25, 25 }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table2.AddCell(CreateTableHeaderLeft(L("DueDilligenceProcessStep.Lbl.CreationTime")));
            table2.AddCell(CreateTableHeaderCenter(L("DueDilligenceProcessStep.Lbl.PrevState")));
            table2.AddCell(CreateTableHeaderCenter(L("DueDilligenceProcessStep.Lbl.NextState")));
            table2.AddCell(CreateTableHeaderRight(L("DueDilligenceProcessStep.Lbl.Comment")));

            foreach (var step in model.DueDilligenceProcess.Steps)
            {
                // ConvertFromUtc returns a nullable value, and a null result becomes an empty
                // cell, which keeps the column count intact.
                var date = TimezoneHelper.ConvertFromUtc(step.CreationTime, _timeZoneId);

                table2.AddCell(CreateTableCell(date.HasValue ? 
                    date.Value.ToString(L("Globals", "Fmt.DateTime")) : ""));

                // Any state not listed, including Rejected itself, falls to the default arm and
                // prints the Rejected label.
                result = step.PrevState switch
                {
                    DueDilligenceProcessState.None => L("DueDilligenceProcessState.None"),
                    DueDilligenceProcessState.InformationRequested => L("DueDilligenceProcessState.InformationRequested"),
                    DueDilligenceProcessState.InformationRequestCompleted => L("DueDilligenceProcessState.InformationRequestCompleted"),
                    DueDilligenceProcessState.EvaluationInProgress => L("DueDilligenceProcessState.EvaluationInProgress"),
                    DueDilligenceProcessState.Approved => L("DueDilligenceProcessState.Approved"),
                    _ => L("DueDilligenceProcessState.Rejected")
                };

                table2.AddCell(CreateTableCell(result));

                result = step.NextState switch
                {
                    DueDilligenceProcessState.None => L("DueDilligenceProcessState.None"),
                    DueDilligenceProcessState.InformationRequested => L("DueDilligenceProcessState.InformationRequested"),
                    DueDilligenceProcessState.InformationRequestCompleted => L("DueDilligenceProcessState.InformationRequestCompleted"),
                    DueDilligenceProcessState.EvaluationInProgress => L("DueDilligenceProcessState.EvaluationInProgress"),
                    DueDilligenceProcessState.Approved => L("DueDilligenceProcessState.Approved"),
                    _ => L("DueDilligenceProcessState.Rejected")
                };

                table2.AddCell(CreateTableCell(result));

                // The comment cell is added even when the comment is empty, which keeps the fourth
                // column of each row filled.
                var commentCell = CreateTableCell();

                // The step comment is treated as HTML and converted into block elements, and each
                // element is appended to the cell in turn.
                HtmlToBlockElements(step.Comment, e => commentCell.Add(e));
                table2.AddCell(commentCell);
            }

            // The step table is nested inside the banner body cell, so it inherits that cell's
            // side borders.
            cell.Add(table2);
        }

        table.AddCell(cell);
        doc.Add(table);
    }

    /// <summary>
    /// Prints the supplier name as a heading, then a 25/75 table: the narrow left cell holds
    /// identity and risk data, and the wide right cell holds a nested 50/50 table of supplier
    /// details.
    /// </summary>
    private void PrintSupplier(Document doc, SupplierDueDilligenceDocModel model)
    {
        doc.Add(CreateHeading1(model.Supplier.Person.Name));

        var table = new Table(UnitValue.CreatePercentArray(new float[] { 25.0f, 75.0f }))
            .SetMarginBottom(12)
            .SetBorder(Border.NO_BORDER)
            .UseAllAvailableWidth();

        //Left cell
        var cell = new Cell()
            .SetPaddings(4, 4, 0, 4)
            .SetBorder(Border.NO_BORDER);

        // Joins the identification type name and the number with one space, for example type name
        // "X" and number "20123456" give "X 20123456".
        var text = $"{model.Supplier.Person.IdentificationType.Name} {model.Supplier.Person.Identification}";

        cell.Add(CreateCaptionParagraph(L("Supplier.DDDoc.Lbl.Identification")));
        cell.Add(CreateDataParagraph(text));

        // Optional items are written as caption plus value pairs and left out entirely when
        // absent, so nothing is printed for a missing tax id.
        if (model.Supplier.Person.IdTributaria.IsPresent())
        {
            cell.Add(CreateCaptionParagraph(L("Person.Lbl.IdTributaria")));
            cell.Add(CreateDataParagraph(model.Supplier.Person.IdTributaria));
        }

        // Any person type other than Fisica or Juridica prints the Unknown label.
        text = model.Supplier.Person.PersonType switch
        {
            PersonType.Fisica => L("PersonType.PersonaFisica"),
            PersonType.Juridica => L("PersonType.PersonaJuridica"),
            _ => L("PersonType.Unknown")
        };

        cell.Add(CreateCaptionParagraph(L("Person.Lbl.PersonType")));
        cell.Add(CreateDataParagraph(text));

        if (model.Supplier.Person.EmpresaTrans is not null)
        {
            cell.Add(CreateCaptionParagraph(L("Person.Lbl.EmpresaTransId")));
            cell.Add(CreateDataParagraph(model.Supplier.Person.EmpresaTrans.Name));
        }

        if (model.Supplier.Person.SucursalTrans is not null)
        {
            cell.Add(CreateCaptionParagraph(L("Person.Lbl.SucursalTransId")));
            cell.Add(CreateDataParagraph(model.Supplier.Person.SucursalTrans.Name));
        }

        cell.Add(CreateCaptionParagraph(L("Person.Lbl.RiskEvaluation")));

        // The gauge and risk level appear only when the total weighting has a value; otherwise a
        // single no-risk line replaces both.
        if (model.Supplier.RiskAssessmentPonderacionTotal.HasValue)
        {
            var pdf = doc.GetPdfDocument();

            // The gauge gets a 75 by 75 rectangle, the PDF document, the total formatted with
            // DecimalNumberFormatInfo as its text, and the same total converted to double as its
            // value. Its Draw result is wrapped into a layout Image.
            var gauge = new KnobGauge(
                new Rectangle(75, 75),
                pdf,
                $"{model.Supplier.RiskAssessmentPonderacionTotal.Value.ToString("N", DecimalNumberFormatInfo)}",
                System.Convert.ToDouble(model.Supplier.RiskAssessmentPonderacionTotal.Value)
            );

            // The empty paragraphs before and after the image act as vertical spacing around the
            // gauge.
            cell.Add(CreateDataParagraph(""));
            cell.Add(new Image(gauge.Draw()));
            cell.Add(CreateDataParagraph(""));
            cell.Add(CreateCaptionParagraph(L("Person.Lbl.RiskLevel")));
            // Reads RiskAssessmentIgr.Value without a check, so this branch requires the level to
            // be set whenever the total is; .Value on an empty nullable throws
            // InvalidOperationException. A level of 3 would look up "Lbl.RiskLevel.3" in Globals.
            cell.Add(CreateDataParagraph(L("Globals", $"Lbl.RiskLevel.{model.Supplier.RiskAssessmentIgr.Value}")));
        }
        else
        {
            cell.Add(CreateDataParagraph(L("Person.Lbl.NoRisk")));
        }

        table.AddCell(cell);

        //Right cell
        cell = new Cell()
            .SetPaddings(4, 0, 0, 4)
            .SetBorder(Border.NO_BORDER);

        // The right cell opens with its own heading, followed by the nested two-column detail
        // table.
        cell.Add(CreateHeading1(L("Supplier.DDDoc.Heading.Information")));

        var table2 = new Table(UnitValue.CreatePercentArray(new float[] { 50, 50 }))
            .SetMarginBottom(12)
            .SetBorder(Border.NO_BORDER)
            .UseAllAvailableWidth();

        // Left inner column. The first name and paternal surname always print, with a
        // not-available placeholder when missing, and the PEP block follows only for Fisica
        // persons.
        var cell2 = new Cell()
            .SetPaddings(4, 4, 0, 4)
            .SetBorder(Border.NO_BORDER);

        cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.PrimerNombre")));
        cell2.Add(model.Supplier.PrimerNombre.IsPresent() ? CreateDataParagraph(model.Supplier.PrimerNombre) : CreateNotAvailableParagraph());

        cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.ApellidoPaterno")));
        cell2.Add(model.Supplier.ApellidoPaterno.IsPresent() ? CreateDataParagraph(model.Supplier.ApellidoPaterno) : CreateNotAvailableParagraph());

        if (model.Supplier.Person.PersonType == PersonType.Fisica)
        {
            // Captions of conditional fields are upper-cased, unlike the always-present name
            // captions.
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.EsPep").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.EsPep ? L($"Globals", "Lbl.Yes") : L($"Globals", "Lbl.No")));

            if (model.Supplier.PepRelation.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.PepRelation").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepRelation));
            }

            if (model.Supplier.PepTitularName.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.PepTitularName").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepTitularName));
            }

            if (model.Supplier.PepPolitcalPosition.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.PepPolitcalPosition").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepPolitcalPosition));
            }

            if (model.Supplier.PepOrganization.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.PepOrganization").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepOrganization));
            }

            if (model.Supplier.PepStartPosition.HasValue)
            {
                // The PEP start and end captions are looked up under "Customer." keys, while the
                // other captions here use "Supplier." keys.
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.PepStartPosition").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepStartPosition.Value.ToString(L($"Globals", "Fmt.Date"))));
            }

            if (model.Supplier.PepEndPosition.HasValue)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.PepEndPosition").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.PepEndPosition.Value.ToString(L($"Globals", "Fmt.Date"))));
            }
        }

        // Payment contact, activity and tax condition rows apply to every person type and print
        // only when present.
        if (model.Supplier.NombreContactoPagos.IsPresent())
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.NombreContactoPagos").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.NombreContactoPagos));
        }

        if (model.Supplier.TelefonoPagos.IsPresent())
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.TelefonoPagos").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.TelefonoPagos));
        }

        if (model.Supplier.MailPagos.IsPresent())
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.MailPagos").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.MailPagos));
        }

        if (model.Supplier.FechaIngreso.HasValue)
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.FechaIngreso").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.FechaIngreso.Value.ToString(L($"Globals", "Fmt.Date"))));
        }

        if (model.Supplier.Actividad is not null)
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.ActividadId").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.Actividad.Description));
        }

        if (model.Supplier.CondicionFiscal is not null)
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.CondicionFiscalId").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.CondicionFiscal.Description));
        }

        table2.AddCell(cell2);

        // Right inner column. The second name and maternal surname always print, and registration
        // data follows only for Juridica persons.
        cell2 = new Cell()
            .SetPaddings(4, 0, 0, 4)
            .SetBorder(Border.NO_BORDER);

        cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.SegundoNombre")));
        cell2.Add(model.Supplier.SegundoNombre.IsPresent() ? CreateDataParagraph(model.Supplier.SegundoNombre) : CreateNotAvailableParagraph());

        cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.ApellidoMaterno")));
        cell2.Add(model.Supplier.ApellidoMaterno.IsPresent() ? CreateDataParagraph(model.Supplier.ApellidoMaterno) : CreateNotAvailableParagraph());

        if (model.Supplier.Person.PersonType == PersonType.Juridica)
        {
            if (model.Supplier.FechaConstitucionSociedad.HasValue)
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.FechaConstitucionSociedad").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.FechaConstitucionSociedad.Value.ToString(L($"Globals", "Fmt.Date"))));
            }

            if (model.Supplier.NumeroInscripcion.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.NumeroInscripcion").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.NumeroInscripcion));
            }

            if (model.Supplier.FechaInscripcion.HasValue)
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.FechaInscripcion").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.FechaInscripcion.Value.ToString(L($"Globals", "Fmt.Date"))));
            }

            if (model.Supplier.FormaJuridica is not null)
            {
                cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.FormaJuridicaId").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Supplier.FormaJuridica.Description));
            }
        }

        cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.EsSujetoObligado").ToUpper()));
        // Comparing with == true makes a null value print "No", the same as false.
        cell2.Add(CreateDataParagraph(model.Supplier.EsSujetoObligado == true ? L($"Globals", "Lbl.Yes") : L($"Globals", "Lbl.No")));

        // The obligated-subject type row is independent of the Yes/No answer above and prints
        // whenever the type is set.
        if (model.Supplier.TipoSujetoObligado is not null)
        {
            cell2.Add(CreateCaptionParagraph(L("Supplier.Lbl.TipoSujetoObligadoId").ToUpper()));
            cell2.Add(CreateDataParagraph(model.Supplier.TipoSujetoObligado.Description));
        }


        table2.AddCell(cell2);

        cell.Add(table2);

        table.AddCell(cell);

        doc.Add(table);
    }

    /// <summary>
    /// The section, heading included, is omitted when there are no accounts. Accounts are listed by
    /// ascending name, with five cells per row.
    /// </summary>
    private void PrintSupplierBankAccounts(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.BankAccounts.Count > 0)
        {
            doc.Add(CreateHeading1(L("Supplier.DDDoc.Heading.BankAccounts")));

            var table = new Table(UnitValue.CreatePercentArray(new float[] { 20.0f, 20.0f, 20.0f, 20.0f, 20.0f }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table.AddCell(CreateTableHeaderLeft(L($"SupplierBankAccount.Lbl.Name")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierBankAccount.Lbl.Cbu")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierBankAccount.Lbl.Alias")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierBankAccount.Lbl.Moneda")));
            table.AddCell(CreateTableHeaderRight(L($"SupplierBankAccount.Lbl.IsPrefered")));

            foreach (var item in model.BankAccounts.OrderBy(x => x.Name))
            {
                table.AddCell(CreateTableCell(item.Name));
                table.AddCell(CreateTableCell(item.Cbu));
                table.AddCell(CreateTableCell(item.Alias));
                table.AddCell(CreateTableCell(item.Moneda));
                table.AddCell(CreateTableCell(item.IsPrefered ? L($"Globals", "Lbl.Yes") : L($"Globals", "Lbl.No")));

            }

            doc.Add(table);
        }
    }

    private void PrintSupplierCorporateStructure(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.CorporateStructure.Count > 0)
        {
            doc.Add(CreateHeading1(L("Person.Tab.CorporateStructure")));

            // Six columns, one per corporate structure field, with cells filled row by row.
            var table = new Table(UnitValue.CreatePercentArray(new float[] { 16, 16, 16, 16, 16, 16 }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table.AddCell(CreateTableHeaderLeft(L($"CorporateStructure.RelatedPersonId.Caption")));
            table.AddCell(CreateTableHeaderCenter(L($"CorporateStructure.TipoNominaId.Caption")));
            table.AddCell(CreateTableHeaderCenter(L($"CorporateStructure.CantidadAcciones.Caption")));
            table.AddCell(CreateTableHeaderCenter(L($"CorporateStructure.CantidadCuotas.Caption")));
            table.AddCell(CreateTableHeaderCenter(L($"CorporateStructure.PorcentajeCapital.Caption")));
            table.AddCell(CreateTableHeaderRight(L($"CorporateStructure.PorcentajeVotos.Caption")));

            // Only entries without a ParentId are printed, so nested structure entries do not
            // appear in this table.
            foreach (var item in model.CorporateStructure.Where(x => x.ParentId is null))
            {
                table.AddCell(CreateTableCell(item.RelatedPerson.Name));
                table.AddCell(CreateTableCell(item.TipoNomina.Description));
                // Missing quantities and percentages print as "0". Present values use the "N"
                // format with the integer or decimal format info kept by the base class.
                table.AddCell(CreateTableCell(item.CantidadAcciones.HasValue ? item.CantidadAcciones.Value.ToString("N", IntegerNumberFormatInfo) : "0"));
                table.AddCell(CreateTableCell(item.CantidadCuotas.HasValue ? item.CantidadCuotas.Value.ToString("N", IntegerNumberFormatInfo) : "0"));
                table.AddCell(CreateTableCell(item.PorcentajeCapital.HasValue ? item.PorcentajeCapital.Value.ToString("N", DecimalNumberFormatInfo) : "0"));
                table.AddCell(CreateTableCell(item.PorcentajeVotos.HasValue ? item.PorcentajeVotos.Value.ToString("N", DecimalNumberFormatInfo) : "0"));
            }

            doc.Add(table);
        }
    }

    private void PrintSupplierDocuments(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.Documents.Count > 0)
        {
            doc.Add(CreateHeading1(L("Supplier.DDDoc.Heading.Documents")));

            var table = new Table(UnitValue.CreatePercentArray(new float[] { 20.0f, 20.0f, 20.0f, 20.0f, 20.0f }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table.AddCell(CreateTableHeaderLeft(L($"SupplierDocument.Lbl.DocumentTypeId")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierDocument.Lbl.Estado")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierDocument.Lbl.VigenciaDesde")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierDocument.Lbl.VigenciaHasta")));
            table.AddCell(CreateTableHeaderRight(L($"SupplierDocument.Lbl.Description")));

            foreach (var item in model.Documents)
            {
                table.AddCell(CreateTableCell(item.DocumentType.Description));

                // Each state maps to a Globals key with a numeric suffix, and any value not listed
                // uses suffix 4.
                var estado = item.Estado switch
                {
                    DocumentState.NoPresentado => L("Globals", $"DocumentState.0"),
                    DocumentState.Presentado => L("Globals", $"DocumentState.1"),
                    DocumentState.Validado => L("Globals", $"DocumentState.2"),
                    DocumentState.Rechazado => L("Globals", $"DocumentState.3"),
                    _ => L("Globals", $"DocumentState.4"),
                };

                table.AddCell(CreateTableCell(estado));

                // Validity dates are converted from UTC and printed with the date-only format; a
                // null conversion leaves the cell empty.
                var d = TimezoneHelper.ConvertFromUtc(item.VigenciaDesde, _timeZoneId);

                table.AddCell(CreateTableCell(d.HasValue ? d.Value.ToString(L("Globals", "Fmt.Date")) : ""));

                var h = TimezoneHelper.ConvertFromUtc(item.VigenciaHasta, _timeZoneId);

                table.AddCell(CreateTableCell(h.HasValue ? h.Value.ToString(L("Globals", "Fmt.Date")) : ""));
                // A null description becomes an empty cell, which keeps five cells per row.
                table.AddCell(CreateTableCell(item.Description ?? ""));
            }

            doc.Add(table);
        }
    }

    private void PrintSupplierDomicilios(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.Domicilios.Count > 0)
        {
            doc.Add(CreateHeading1(L("Person.Tab.Domicilios")));

            var table = new Table(UnitValue.CreatePercentArray(new float[] { 20.0f, 20.0f, 20.0f, 20.0f, 20.0f }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table.AddCell(CreateTableHeaderLeft(L($"Domicilio.Col.Calle")));
            table.AddCell(CreateTableHeaderCenter(L($"Domicilio.Col.CalleNumero")));
            table.AddCell(CreateTableHeaderCenter(L($"Domicilio.Col.Tipo")));
            table.AddCell(CreateTableHeaderCenter(L($"Domicilio.Col.Principal")));
            table.AddCell(CreateTableHeaderRight(L($"Domicilio.Col.Geo")));

            foreach (var item in model.Domicilios)
            {
                // Null province or country names interpolate as empty text, and Trim removes only
                // the outer spaces. For example, postal code 5000 with an empty locality and no
                // province or country gives "(5000)", while a missing middle part leaves a double
                // space inside.
                var geo = $"({item.CodigoPostal}) {item.Localidad} {item.Provincia?.Name} {item.Pais?.Name}".Trim();

                table.AddCell(CreateTableCell(item.Calle));
                table.AddCell(CreateTableCell(item.CalleNumero));
                // Any address type other than Laboral or Legal prints the Personal label.
                table.AddCell(CreateTableCell(item.Tipo switch
                {
                    DomicilioType.Laboral => L("DomicilioType.Laboral"),
                    DomicilioType.Legal => L("DomicilioType.Legal"),
                    _ => L("DomicilioType.Personal")
                })); ;
                table.AddCell(CreateTableCell(item.Principal ? L($"Globals", "Lbl.Yes") : L($"Globals", "Lbl.No")));
                table.AddCell(CreateTableCell(geo));
            }

            doc.Add(table);
        }
    }

    /// <summary>
    /// Lists past processes with the highest version first, three cells per row.
    /// </summary>
    private void PrintSupplierDueDilligenceHistory(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.DueDilligenceProcesses.Count > 0)
        {
            doc.Add(CreateHeading1(L("Supplier.DDDoc.Heading.DueDilligenceHistory")));

            var table = new Table(UnitValue.CreatePercentArray(new float[] { 33, 33, 33 }))
                .SetMarginBottom(12)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            table.AddCell(CreateTableHeaderLeft(L($"SupplierDueDilligenceProcess.Lbl.Version")));
            table.AddCell(CreateTableHeaderCenter(L($"SupplierDueDilligenceProcess.Lbl.CreationTime")));
            table.AddCell(CreateTableHeaderRight(L($"SupplierDueDilligenceProcess.Lbl.Comment")));

            foreach (var item in model.DueDilligenceProcesses.OrderByDescending(x => x.Version))
            {
                table.AddCell(CreateTableCell(item.Version.ToString()));

                var d = TimezoneHelper.ConvertFromUtc(item.CreationTime, _timeZoneId);

                // CreationTime is converted from UTC but printed with the date-only format, so the
                // time of day is dropped.
                table.AddCell(CreateTableCell(d.HasValue ? d.Value.ToString(L("Globals", "Fmt.Date")) : ""));

                // Present comments are converted from HTML into block elements. Absent ones still
                // get an empty cell so every row keeps three cells.
                if (item.Comments.IsPresent())
                {
                    var cell = CreateTableCell();

                    HtmlToBlockElements(item.Comments, e => cell.Add(e));
                    table.AddCell(cell);
                }
                else
                {
                    table.AddCell(CreateTableCell(""));
                }

                
            }

            doc.Add(table);
        }
    }

    /// <summary>
    /// Prints only when a form view exists and has at least one tab. Output nests as a heading per
    /// tab and a subheading per group, each followed by that group's own table.
    /// </summary>
    private void PrintSupplierDynamicFormData(Document doc, SupplierDueDilligenceDocModel model)
    {
        if (model.SupplierDynamicFormView is not null && model.SupplierDynamicFormView.Tabs.Any())
        {
            doc.Add(CreateHeading1(L("Supplier.DDDoc.Heading.Others")));

            foreach (var tab in model.SupplierDynamicFormView.Tabs)
            {
                doc.Add(CreateHeading2(tab.Label));

                foreach (var group in tab.Groups)
                {
                    doc.Add(CreateHeading3(group.Legend));

                    // Each group's table has three columns, so its controls fill cells left to
                    // right and wrap to a new row after every third control.
                    var table2 = new Table(UnitValue.CreatePercentArray(new float[] { 33, 33, 33 }))
                        .SetMarginBottom(12)
                        .SetBorder(Border.NO_BORDER)
                        .UseAllAvailableWidth();

                    foreach (var control in group.Controls)
                    {
                        var cell = new Cell()
                            .SetPaddings(4, 4, 0, 4)
                            .SetBorder(Border.NO_BORDER);

                        cell.Add(CreateCaptionParagraph(control.Label));
                        // Controls without a value show the not-available placeholder instead of
                        // an empty line, so each cell keeps a caption and a value.
                        cell.Add(control.Value.IsPresent() ? CreateDataParagraph(control.Value) : CreateNotAvailableParagraph());

                        table2.AddCell(cell);
                    }

                    doc.Add(table2);
                }
            }
        }
    }
}
