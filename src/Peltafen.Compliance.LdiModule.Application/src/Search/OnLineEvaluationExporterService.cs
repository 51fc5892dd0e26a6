/*
 * Builds a PDF report of an online screening search and returns it as a byte array. ExportToPdf
 * writes a summary of the searched data, then a table of matches whose source kind code is not
 * "NOT", then a separate table of "NOT" matches, and then a bulletins table. A nested page event
 * handler draws the logo on each new page. After all content is laid out, a "Page x/y" counter is
 * written onto every page. The cell and header helpers give the tables a shared look, and L
 * resolves every visible label from the "Ldi" localization source.
 */
using System;
using System.IO;
using System.Linq;
using Abp.Localization;
using Abp.Timing;
using Abp.Timing.Timezone;
using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using iText.Html2pdf;
using Peltafen.Compliance.Pdf;

namespace Peltafen.Compliance.LdiModule.Search {

/// <summary>
/// An instance keeps its localization manager, logo path, time zone and one Helvetica font object,
/// and reuses them for each export.
/// </summary>
internal class OnLineEvaluationExporterService {
    private readonly ILocalizationManager _localizationManager;

    /// <summary>
    /// Used only to convert the creation time. A null argument becomes "UTC".
    /// </summary>
    private readonly string _timeZoneId;
    /// <summary>
    /// Required because the page handler loads this image on every new page, so an empty path fails
    /// here rather than partway through rendering.
    /// </summary>
    private readonly string _logoPath;
    /// <summary>
    /// Applied to every element converted from bulletin highlighting HTML so that text matches the
    /// rest of the table.
    /// </summary>
    private readonly PdfFont _font;

    public OnLineEvaluationExporterService(
        ILocalizationManager localizationManager,
        string logoPath,
        string timeZoneId) {
        _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
        _timeZoneId = timeZoneId ?? "UTC";
        if (string.IsNullOrEmpty(logoPath)) {
            throw new ArgumentException("logoPath is null or empty.");
        }

        _logoPath = logoPath;
        _font = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
    }

    /// <summary>
    /// Looks up a key in the "Ldi" localization source. Every heading, label and format string in
    /// the report comes through here.
    /// </summary>
    private string L(string name) => _localizationManager.GetString("Ldi", name);
    /// <summary>
    /// Empty body cell for the grid tables. Callers add several paragraphs to it, and the light top
    /// rule separates rows.
    /// </summary>
    private static Cell CellData() => new Cell()
                .SetFontSize(9)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5F))
                .SetTextAlignment(TextAlignment.LEFT);

    private static Cell CellData(string text) => new Cell()
               .SetFontSize(9)
               .SetPaddings(2, 4, 2, 4)
               .SetBorder(Border.NO_BORDER)
               .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5F))
               .SetTextAlignment(TextAlignment.LEFT)
            .Add(new Paragraph().Add(text));

    /// <summary>
    /// Bold grey column heading with a solid bottom rule, used for the first row of the matches and
    /// bulletins tables.
    /// </summary>
    private static Cell CellHeader(string text) => new Cell()
                .SetBold()
                .SetFontSize(9)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1))
                .SetTextAlignment(TextAlignment.LEFT)
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .Add(new Paragraph().Add(text));

    /// <summary>
    /// Value cell of the two-column summary table. It has vertical padding only, unlike the grid
    /// cells.
    /// </summary>
    private static Cell DataCell(string text) => new Cell()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5F))
                .Add(new Paragraph().Add(text));

    /// <summary>
    /// Label cell of the summary table. A colon is appended to the localized text.
    /// </summary>
    private static Cell LabelCell(string text) => new Cell()
                .SetBold()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5F))
                .Add(new Paragraph().Add(text + ":"));

    /// <summary>
    /// Adds a six-column table for the given matches, with one heading row and one row per match.
    /// It is called once for ordinary matches and once for "NOT" matches.
    /// </summary>
    private void AddTableOfMatches(Document doc, System.Collections.Generic.IEnumerable<OnLineEvaluationInputMatch> matches)
    {
        var t = new Table(6).UseAllAvailableWidth();
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Similitud")));
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Denominacion")));
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Pais")));
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Fecha")));
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Fuente")));
        t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Informacion")));
        foreach (var row in matches) {

            // The score is formatted with the current culture.
            t.AddCell(CellData(row.Hit.Score.ToString()));

            var nombreQueryCell = CellData();
            nombreQueryCell.Add(new Paragraph().Add(row.Hit.Nombre));
            // Joins document and tax id, dropping empty parts. For example, "123" and null give
            // "123/" and then "123"; "A" and "B" give "A / B"; two nulls give an empty string, so
            // no line is added. A slash inside either value also acts as a separator.
            var id = string.Join(" / ", ($"{row.Hit.Documento}/{row.Hit.IdTributaria}")
                .Split('/', StringSplitOptions.RemoveEmptyEntries));
            if (id.IsPresent()) {
                nombreQueryCell.Add(new Paragraph().Add(id));
            }
            if (row.Labels?.Length > 0) {
                nombreQueryCell.Add(new Paragraph().Add(row.Labels.SerializeLabels()));
            }
            t.AddCell(nombreQueryCell);

            t.AddCell(CellData(row.Hit.Pais ?? string.Empty));
            // A null date leaves the cell empty. Otherwise the date uses the localized date
            // format.
            t.AddCell(CellData(row.Hit.FechaNovedad.HasValue ? row.Hit.FechaNovedad.Value.ToString(L("Ldi.Ui.Fmt.DateFormat")) : string.Empty));

            var sourceCell = CellData();
            sourceCell.Add(new Paragraph().Add(row.Hit.Fuente.Kind.Legend));
            if (row.Hit.Url.IsPresent()) {
                // If building the link or URI throws, the caption is written as plain text
                // instead, so one bad URL does not stop the export.
                try {
                    sourceCell.Add(new Paragraph(
                        new Link(row.Hit.Fuente.Caption, PdfAction.CreateURI(row.Hit.Url))));
                } catch (Exception) {
                    sourceCell.Add(new Paragraph().Add(row.Hit.Fuente.Caption));
                }
            } else {
                sourceCell.Add(new Paragraph().Add(row.Hit.Fuente.Caption));
            }

            t.AddCell(sourceCell);

            // Each optional detail is added as its own "Label: value" line only when present. A
            // hit with none of them gets an empty cell.
            var infoCell = CellData();
            if (row.Hit.Institucion.IsPresent()) {
                infoCell.Add(new Paragraph().Add($"{L("Ldi.OnLineEvaluationExporterService.Lbl.Institucion")}: {row.Hit.Institucion}"));
            }
            if (row.Hit.Cargo.IsPresent()) {
                infoCell.Add(new Paragraph().Add($"{L("Ldi.OnLineEvaluationExporterService.Lbl.Cargo")}: {row.Hit.Cargo}"));
            }
            if (row.Hit.Relacion.IsPresent()) {
                infoCell.Add(new Paragraph().Add($"{L("Ldi.OnLineEvaluationExporterService.Lbl.Relacion")}: {row.Hit.Relacion}"));
            }
            if (row.Hit.Domicilio.IsPresent()) {
                infoCell.Add(new Paragraph().Add($"{L("Ldi.OnLineEvaluationExporterService.Lbl.Domicilio")}: {row.Hit.Domicilio}"));
            }
            if (row.Hit.SdnId.IsPresent()) {
                infoCell.Add(new Paragraph().Add($"{L("Ldi.OnLineEvaluationExporterService.Lbl.SdnId")}: {row.Hit.SdnId}"));
            }
            t.AddCell(infoCell);
        }

        doc.Add(t);
    }

    /// <summary>
    /// Throws ArgumentNullException on null input. Null names, documents, dates and empty
    /// collections are shown as "-", empty text or a centred message.
    /// </summary>
    public byte[] ExportToPdf(OnLineEvaluationInput input) {
        if (input == null) {
            throw new ArgumentNullException(nameof(input));
        }

        using var ms = new MemoryStream();
        // A new handler per export. It is registered for start-page and end-page events but draws
        // only on start-page.
        var docEventHandler = new OnLineEvaluationExporterPdfEventHandler(_localizationManager, _logoPath);
        var writer = new PdfWriter(ms);
        // Keeps the memory stream open after doc.Close(), so setting its position and reading it
        // at the end do not fail on a closed stream.
        writer.SetCloseStream(false);
        PdfDocument pdf = new PdfDocument(writer);
        pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, docEventHandler);
        pdf.AddEventHandler(PdfDocumentEvent.END_PAGE, docEventHandler);
        // Creator, subject and creation date are written into the document catalog.
        pdf.GetCatalog()
            .Put(PdfName.Creator, new PdfString(L("Ldi.Certificate.PeltafenSA")));
        pdf.GetCatalog().Put(PdfName.Subject, new PdfString(L("Ldi")));
        pdf.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());

        // Passing false disables immediate flushing, so pages stay in memory and the page counter
        // loop below can still write on earlier pages.
        Document doc = new Document(pdf, PageSize.A4, false);
        // The 100-point top margin keeps body text clear of the logo band, which the page handler
        // draws from 100 points below the top edge with a height of 75. The 50-point bottom margin
        // leaves room for the page counter.
        doc.SetMargins(100, 20, 50, 20);

        doc.Add(Header1(L("Ldi.OnLineEvaluationExporterService.Title")));
        doc.Add(Header2(L("Ldi.OnLineEvaluationExporterService.Title.SearchedData")));

        // Shows the similarity factor and its inverse as "x / y". If the search terms are null,
        // the text is " / ".
        var factorSimilitudBuscado = $"{input?.SourcesSearchTerms?.FactorSimilitud} / {input?.SourcesSearchTerms?.FactorSimilitudInverso}";
        // Clock.Now is taken as UTC, truncated and converted into the configured zone, which
        // defaults to "UTC" when none was given. If the conversion returns null, the date field is
        // left empty.
        var createdOn = TimezoneHelper.ConvertFromUtc(Clock.Now.ToUniversalTime().Truncate(), _timeZoneId)?
            .ToString(L("Ldi.OnLineEvaluationExporterService.DateTimeFormat")) ?? string.Empty;

        // Two columns taking 25% and 75% of the width, holding label and value pairs.
        var t = new Table(UnitValue.CreatePercentArray(new[] { 25F, 75F })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();
        t.AddCell(LabelCell(L("Ldi.OnLineEvaluationExporterService.Lbl.SearchedName")));
        t.AddCell(DataCell(input.SearchedName ?? "-"));

        t.AddCell(LabelCell(L("Ldi.OnLineEvaluationExporterService.Lbl.SearchedDocument")));
        t.AddCell(DataCell(input.SearchedIdTributaria ?? "-"));

        t.AddCell(LabelCell(L("Ldi.OnLineEvaluationExporterService.Lbl.FactorSimilitudBuscado")));
        t.AddCell(DataCell(factorSimilitudBuscado));

        t.AddCell(LabelCell(L("Ldi.OnLineEvaluationExporterService.Lbl.CreatedOnUtc")));
        t.AddCell(DataCell(createdOn));

        doc.Add(t);

        doc.Add(Header1(L("Ldi.OnLineEvaluationExporterService.Title.Matches")));
        // A match whose Hit, Fuente or Kind is null has a null code, which differs from "NOT", so
        // it lands in this main table. If every match is "NOT", the no-matches message is shown
        // here and those matches appear only in the section below.
        if (input.Matches?.Length > 0 && input.Matches.Any(x => x.Hit?.Fuente?.Kind?.Code != "NOT")) {
            AddTableOfMatches(doc, input.Matches.Where(x => x.Hit?.Fuente?.Kind?.Code != "NOT"));
        } else {
            doc.Add(new Paragraph()
                .SetMargins(20, 20, 20, 20)
                .SetFontSize(12)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                .Add(L("Ldi.OnLineEvaluationExporterService.Msg.NoMatches"))
                );
        }

        // "NOT" matches get their own heading and table only when at least one exists. No message
        // is written otherwise.
        if (input.Matches?.Length > 0) {
            if (input.Matches.Any(x => x.Hit.Fuente?.Kind?.Code == "NOT")) {
                doc.Add(Header1(L("Ldi.OnLineEvaluationExporterService.Title.MatchesNOT")));
                AddTableOfMatches(doc, input.Matches.Where(x => x.Hit?.Fuente?.Kind?.Code == "NOT"));
            }
        }

        doc.Add(Header1(L("Ldi.OnLineEvaluationExporterService.Title.Bulletins")));
        // When there are bulletins, they are shown in a four-column table: document, country,
        // region and year.
        if (input.Bulletins?.Length > 0) {
            t = new Table(4).UseAllAvailableWidth();
            t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Documento")));
            t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Pais")));
            t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Region")));
            t.AddCell(CellHeader(L("Ldi.OnLineEvaluationExporterService.Col.Year")));
            foreach (var row in input.Bulletins) {
                var boletinCell = CellData();
                // The URL itself is the link text. If creating the link throws, the raw URL is
                // written as plain text.
                try {
                    boletinCell.Add(new Paragraph(new Link(row.Url, PdfAction.CreateURI(row.Url))));
                } catch (Exception) {
                    boletinCell.Add(new Paragraph().Add(row.Url));
                }

                if (row.Highlighting.IsPresent()) {
                    // Highlighting is treated as HTML. The font and 9-point size are forced on
                    // every converted element so it matches the rest of the table. Images are
                    // added as images, and other elements that are not block elements are skipped.
                    var elements = PdfHtml.ConvertToElements(row.Highlighting);
                    foreach (IElement element in elements) {
                        element.SetProperty(Property.FONT, _font);
                        element.SetProperty(Property.FONT_SIZE, new UnitValue(UnitValue.POINT, 9));
                        PdfHtml.AddTo(boletinCell, element);
                    }
                }

                // Labels follow the highlighting text within the same document cell.
                if (row.Labels?.Length > 0) {
                    boletinCell.Add(new Paragraph().Add(row.Labels.SerializeLabels()));
                }

                t.AddCell(boletinCell);

                t.AddCell(CellData(row.Country?.Name ?? string.Empty));
                t.AddCell(CellData(row.Region ?? string.Empty));
                t.AddCell(CellData(row.Year?.ToString() ?? string.Empty));
            }
            doc.Add(t);
        } else {
            doc.Add(new Paragraph()
                .SetMargins(20, 20, 20, 20)
                .SetFontSize(12)
                .SetTextAlignment(TextAlignment.CENTER)
                .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                .Add(L("Ldi.OnLineEvaluationExporterService.Msg.NoBulletins"))
                );
        }

        // Populate 'Page x/y' text to the footer area.
        var length = pdf.GetNumberOfPages();
        // Pages are numbered from 1, so the loop runs through the page count inclusive.
        for (int i = 1; i <= length; i++) {

            var p = new Paragraph()
                .SetFontSize(9)
                .Add(
                    $"{L("Ldi.OnLineEvaluationExporterService.Page")}: {i}/{length}");

            // The counter is centred horizontally on each page (297.5 points on A4) and placed 25
            // points above the bottom edge, inside the 50-point bottom margin.
            doc.ShowTextAligned(p, checked(pdf.GetPage(i).GetPageSize().GetWidth() / 2), 25, i,
                                TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0);
        }

        // Closing finishes layout and writes the PDF into the memory stream. The stream must not
        // be read before this.
        doc.Close();

        ms.Position = 0;
        return ms.ToArray();
    }

    /// <summary>
    /// Section heading: a full-width band with bold 12-point white text on black.
    /// </summary>
    private static Table Header1(string text) {
        var t = new Table(1)
            .SetBorder(Border.NO_BORDER)
            .SetMarginTop(10)
            .SetMarginBottom(5)
            .UseAllAvailableWidth();
        t.AddCell(new Cell()
                .SetBold()
                .SetFontSize(12)
                .SetFontColor(ColorConstants.WHITE)
                .SetBackgroundColor(ColorConstants.BLACK)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text))
            );
        return t;
    }

    /// <summary>
    /// Subsection heading: a full-width band with bold 10-point text on light grey and a solid
    /// bottom rule.
    /// </summary>
    private static Table Header2(string text) {
        var t = new Table(1)
            .SetBorder(Border.NO_BORDER)
            .SetMarginTop(10)
            .SetMarginBottom(5)
            .UseAllAvailableWidth();
        t.AddCell(new Cell()
                .SetBold()
                .SetFontSize(10)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPaddings(2, 4, 2, 4)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text))
            );
        return t;
    }

    /// <summary>
    /// Draws the logo at the top of each page when iText starts that page.
    /// </summary>
    private class OnLineEvaluationExporterPdfEventHandler : IEventHandler {
        private readonly ILocalizationManager _localizationManager;
        private readonly string _logoPath;

        public OnLineEvaluationExporterPdfEventHandler(
            ILocalizationManager localizationManager,
            string logoPath) {
            _localizationManager = localizationManager;
            _logoPath = logoPath;
        }

        private string L(string name) => _localizationManager.GetString("Ldi", name);

        /// <summary>
        /// Events other than start-page, including the end-page events it is registered for, do
        /// nothing.
        /// </summary>
        public void HandleEvent(Event currentEvent) {
            var NoBorder = new SolidBorder(1);
            var ev = (PdfDocumentEvent)currentEvent;
            //Show Imagen header
            var pdf = ev.GetDocument();
            var page = ev.GetPage();
            if (PdfDocumentEvent.START_PAGE.Equals(ev.GetEventType())) {
                // The new content stream is placed before the page's existing content, so the logo
                // sits beneath body text.
                var canvas = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdf);
                // The image is loaded from the path again on every page.
                var logo = new Image(ImageDataFactory.Create(_logoPath));
                // The logo box is the middle third of the page width. Its height is 75, with its
                // bottom edge 100 points below the top. On A4 (595 × 842) that is x ≈ 198, y =
                // 742, width ≈ 198, spanning from 25 to 100 points below the top.
                var rect = new Rectangle(page.GetPageSize().GetWidth() / 3, page.GetPageSize().GetHeight() - 100,
                page.GetPageSize().GetWidth() / 3, 75);
                {
                    // The layout canvas fits the logo into the box and is closed straight away so
                    // the image is written to the page.
                    var canvs = new Canvas(canvas, rect);
                    canvs.Add(logo);
                    canvs.Close();
                }
            }
        }
    }
}
}
