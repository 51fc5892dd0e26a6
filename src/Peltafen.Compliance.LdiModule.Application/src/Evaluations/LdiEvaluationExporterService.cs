/*
 * Builds two PDF reports with iText and returns each as a byte array: one lists evaluation input
 * matches under a summary of the search that produced them, and the other lists an evaluation
 * history. Both public export methods run the same pipeline. They write to a memory stream that
 * the writer leaves open and attach a page event handler that draws the logo as each page starts.
 * They then set catalog metadata, add title bars, a label/value summary and either a table or a
 * centred "none" message. After layout they stamp "page i/n" footers on every page, close the
 * document and return the bytes. The cell factories share a 9-point size and light-gray row rules,
 * and all visible text goes through L.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Abp;
using Abp.Extensions;
using Abp.Localization;
using Abp.Timing;
using Castle.Core.Internal;
using iText.IO.Font.Constants;
using iText.Kernel.Colors;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using Peltafen.Compliance.LdiModule.Certificates;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    internal class LdiEvaluationExporterService
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly string _logoPath;
        private readonly PdfFont _font;

        /// <summary>
        /// Rejects a null localization manager and a null or empty logo path, but the logo file
        /// itself is only read later, when a page starts during an export.
        /// </summary>
        public LdiEvaluationExporterService(ILocalizationManager localizationManager, string logoPath)
        {
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            if (string.IsNullOrEmpty(logoPath))
            {
                throw new ArgumentException("logoPath is null or empty.");
            }
            _logoPath = logoPath;
            _font = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
        }

        /// <summary>
        /// Looks the key up in the "Ldi" localization source, so every label, format string and
        /// enum name in the reports must exist there.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Ldi", name);
        }

        /// <summary>
        /// Same style as the text overload but with no content, for a caller that adds its own
        /// elements.
        /// </summary>
        private static Cell CellData()
        {
            return new Cell()
                .SetFontSize(9f)
                .SetPaddings(2f, 4f, 2f, 4f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .SetTextAlignment(TextAlignment.LEFT);
        }

        /// <summary>
        /// Standard data cell: paddings are top 2, right 4, bottom 2, left 4, and the thin
        /// light-gray top border acts as the rule between table rows.
        /// </summary>
        private static Cell CellData(string text)
        {
            return new Cell()
                .SetFontSize(9f)
                .SetPaddings(2f, 4f, 2f, 4f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Zero horizontal padding lets this cell sit inside a CellData cell as a stacked second or
        /// third line without being indented twice. Its own top rule separates the stacked values.
        /// </summary>
        private static Cell CellDataCombined(string text)
        {
            return new Cell()
                .SetFontSize(9f)
                .SetPaddings(2f, 0f, 2f, 0f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Header cell: bold text on light gray with a 1-point black bottom rule that separates the
        /// header row from the data.
        /// </summary>
        private static Cell CellHeader(string text)
        {
            return new Cell()
                .SetBold()
                .SetFontSize(9f)
                .SetPaddings(2f, 4f, 2f, 4f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1f))
                .SetTextAlignment(TextAlignment.LEFT)
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Header counterpart of CellDataCombined, nested inside a CellHeader cell to stack several
        /// column titles in one header.
        /// </summary>
        private static Cell CellHeaderCombined(string text)
        {
            return new Cell()
                .SetBold()
                .SetFontSize(9f)
                .SetPaddings(2f, 0f, 2f, 0f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1f))
                .SetTextAlignment(TextAlignment.LEFT)
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Value cell for the 25/75 summary tables; it has 4 points of vertical padding, no
        /// horizontal padding and no explicit alignment.
        /// </summary>
        private static Cell DataCell(string text)
        {
            return new Cell()
                .SetFontSize(9f)
                .SetPaddings(4f, 0f, 4f, 0f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Label cell for the summary tables; it appends a colon, so a label "Period" prints as
        /// "Period:".
        /// </summary>
        private static Cell LabelCell(string text)
        {
            return new Cell()
                .SetBold()
                .SetFontSize(9f)
                .SetPaddings(4f, 0f, 4f, 0f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text + ":"));
        }

        /// <summary>
        /// Rows are filled cell by cell, so the nine headers fill the first row and each match must
        /// add exactly nine cells; adding more or fewer would shift every later cell into the wrong
        /// column.
        /// </summary>
        private void AddTableOfMatches(Document doc, IEnumerable<LdiEvaluationInputMatch> matches)
        {
            var table = new Table(9).UseAllAvailableWidth();
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.CreatedOnUtc")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SearchedName")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SearchedDocument")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SearchedIdTributaria")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SystemResult")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.EvaluatedBy")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.EvaluatedOnUtc")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.Evaluation")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.CreatedBy")));

            foreach (var m in matches)
            {
                // Dates use the localized date format string, so the printed pattern changes with
                // the current culture's translation.
                table.AddCell(CellData(m.CreatedOnUtc.ToString(L("Ldi.Ui.Fmt.DateFormat"))));
                table.AddCell(CellData(m.SearchedName ?? string.Empty));
                table.AddCell(CellData(m.SearchedDocument ?? string.Empty));
                table.AddCell(CellData(m.SearchedIdTributaria ?? string.Empty));
                // Enum values become localization keys through their names; a result named X is
                // looked up as "Ldi.MatchResult.X".
                table.AddCell(CellData(L("Ldi.MatchResult." + m.SystemResult.ToString())));
                table.AddCell(CellData(m.EvaluatedByUser ?? string.Empty));
                table.AddCell(CellData(m.EvaluatedOnUtc.ToString(L("Ldi.Ui.Fmt.DateFormat"))));
                table.AddCell(CellData(L("Ldi.EvaluationResultType." + m.EvaluationResult.ToString())));
                table.AddCell(CellData(m.CreatedByUser ?? string.Empty));
            }
            doc.Add(table);
        }

        /// <summary>
        /// Six columns, two of which stack several values. Column two shows the name above
        /// "document / tax id", and column six shows the evaluation date above the result and the
        /// creator. The header cells are stacked the same way so that titles line up with values.
        /// </summary>
        private void AddTableOfEvaluations(Document doc, List<Evaluation> evaluations)
        {
            var table = new Table(6).UseAllAvailableWidth();
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.CreatedOnUtc")));
            Cell headerSearchData = CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SearchedName"));
            // Nested header cell holding the combined document and tax id title under the name
            // title.
            headerSearchData.Add(CellHeaderCombined(L("Ldi.LdiEvaluationExporterService.Col.SearchedDocument") + " / " + L("Ldi.LdiEvaluationExporterService.Col.SearchedIdTributaria")));
            table.AddCell(headerSearchData);
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.SystemResult")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.ServiceKind")));
            table.AddCell(CellHeader(L("Ldi.LdiEvaluationExporterService.Col.EvaluatedBy")));
            Cell headerEvaluateData = CellHeader(L("Ldi.LdiEvaluationExporterService.Col.EvaluatedOnUtc"));
            headerEvaluateData.Add(CellHeaderCombined(L("Ldi.LdiEvaluationExporterService.Col.Evaluation")));
            headerEvaluateData.Add(CellHeaderCombined(L("Ldi.LdiEvaluationExporterService.Col.CreatedBy")));
            table.AddCell(headerEvaluateData);

            foreach (var m in evaluations)
            {
                table.AddCell(CellData(m.CreatedOnUtc.ToString(L("Ldi.Ui.Fmt.DateFormat"))));
                // Missing search values print as "-" here, while the matches table prints empty
                // text for them.
                Cell tableSearchDataCell = CellData(m.SearchedName ?? "-");
                tableSearchDataCell.Add(CellDataCombined((m.SearchedDocument ?? "-") + " / " + (m.SearchedIdTributaria ?? "-")));
                table.AddCell(tableSearchDataCell);
                table.AddCell(CellData(L("Ldi.MatchResult." + m.SystemResult.ToString())));
                table.AddCell(CellData(L("Ldi.LdiServiceKind." + m.ServiceKind.ToString())));
                
                // An evaluation with no evaluator shows the localized "not evaluated" label
                // instead of a name.
                String evaluatedByStr = (m.EvaluatedBy == null) ? L("Ldi.LdiEvaluationExporterService.Lbl.NotEvaluated") : m.EvaluatedBy.Name + " " + m.EvaluatedBy.Surname;
                table.AddCell(CellData(evaluatedByStr));
                
                // The evaluation date is nullable: null prints as empty text, otherwise the cast
                // unwraps it so that the format overload can be used.
                Cell tableEvaluateDataCell = CellData((m.EvaluatedOnUtc == null) ? string.Empty : ((DateTime)m.EvaluatedOnUtc).ToString(L("Ldi.Ui.Fmt.DateFormat")));
                tableEvaluateDataCell.Add(CellDataCombined(L("Ldi.EvaluationResultType." + m.EvaluationResult.ToString())));
                // CreatedBy is read without a null check, so every evaluation passed in must carry
                // a creator or this line throws.
                tableEvaluateDataCell.Add(CellDataCombined(m.CreatedBy.Name + " " + m.CreatedBy.Surname));
                table.AddCell(tableEvaluateDataCell);
            }
            doc.Add(table);
        }

        /// <summary>
        /// Throws ArgumentNullException for null input. It builds the matches report: a title, a
        /// search-data summary, then either the matches table or a no-matches message.
        /// </summary>
        public byte[] ExportToPdf(LdiEvaluationInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }
            using MemoryStream stream = new MemoryStream();
            var pdfEventHandler = new OnLineEvaluationExporterPdfEventHandler(_localizationManager, _logoPath);
            PdfWriter writer = new PdfWriter(stream);
            // Keeps the memory stream open when the PDF writer closes, so the stream can still be
            // repositioned and read after document.Close.
            writer.SetCloseStream(false);
            PdfDocument pdfDoc = new PdfDocument(writer);
            // One handler instance serves both events, but it only acts on start-page events.
            pdfDoc.AddEventHandler(PdfDocumentEvent.START_PAGE, pdfEventHandler);
            pdfDoc.AddEventHandler(PdfDocumentEvent.END_PAGE, pdfEventHandler);
            pdfDoc.GetCatalog().Put(PdfName.Creator, new PdfString(L("Ldi.Certificate.PeltafenSA")));
            pdfDoc.GetCatalog().Put(PdfName.Subject, new PdfString(L("Ldi")));
            // Creator and subject come from localized strings, and the creation date is the ABP
            // Clock's current time.
            pdfDoc.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());
            // Passing false turns off immediate flushing, so every page stays in memory and the
            // footer loop below can still write onto earlier pages.
            var document = new Document(pdfDoc, PageSize.A4, false);
            // The margins are top 100, right 20, bottom 50 and left 20 points. The top leaves space
            // for the logo drawn by the start-page handler, and the bottom leaves space for the
            // page-number footer.
            document.SetMargins(100f, 20f, 50f, 20f);

            document.Add(Header1(L("Ldi.LdiEvaluationExporterService.Title")));
            document.Add(Header2(L("Ldi.LdiEvaluationExporterService.Title.SearchedData")));
            // Two-column label/value grid with 25% and 75% widths.
            Table tableHead = new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();
            // The label combines the name and document labels, and the value cell prints
            // input.SearchedName, or "-" when it is null.
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedName") + " / " + L("Ldi.LdiEvaluationExporterService.Lbl.SearchedDocument")));
            tableHead.AddCell(DataCell(input.SearchedName ?? "-"));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedPeriod")));
            // The search period prints as "from - to", both in the localized date format.
            tableHead.AddCell(DataCell(input.SearchedFrom.ToString(L("Ldi.Ui.Fmt.DateFormat")) + " - " + input.SearchedTo.ToString(L("Ldi.Ui.Fmt.DateFormat"))));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedSystemResult")));
            // The key is built by appending the string form of SearchedSystemResult to
            // "...Matches.System" with no separator, so each possible value needs a matching key.
            tableHead.AddCell(DataCell(L("Ldi.LdiEvaluationExporterService.Lbl.Matches.System" + input.SearchedSystemResult)));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedEvaluationResult")));
            // The printed input carries no evaluation-result filter, so no value is shown for it.
            tableHead.AddCell(DataCell("-"));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedCreatedBy")));
            tableHead.AddCell(DataCell("-"));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedEvaluatedBy")));
            tableHead.AddCell(DataCell("-"));
            document.Add(tableHead);

            document.Add(Header1(L("Ldi.LdiEvaluationExporterService.Title.Matches")));
            // Matches?.Length is null for a null array, and null > 0 is false, so both a null
            // array and an empty array print the no-matches message.
            if (input.Matches?.Length > 0) AddTableOfMatches(document, input.Matches);
            else document.Add(new Paragraph().SetMargins(20f, 20f, 20f, 20f).SetFontSize(12f).SetTextAlignment(TextAlignment.CENTER).SetHorizontalAlignment(HorizontalAlignment.CENTER).Add(L("Ldi.LdiEvaluationExporterService.Msg.NoMatches")));

            // The page count is read only after all content has been added, so each footer shows
            // the final total, for example "Page: 2/3".
            int numberOfPages = pdfDoc.GetNumberOfPages();
            Paragraph paragraphPageOf;
            for (int i = 1; i <= numberOfPages; i++)
            {
                paragraphPageOf = new Paragraph().SetFontSize(9f).Add($"{L("Ldi.LdiEvaluationExporterService.Page")}: {i}/{numberOfPages}");
                // The footer is centred horizontally (about 297.5 points on a 595-point-wide A4
                // page) with its bottom 25 points above the page edge, inside the 50-point bottom
                // margin.
                document.ShowTextAligned(paragraphPageOf, (pdfDoc.GetPage(i).GetPageSize().GetWidth() / 2f), 25f, i, TextAlignment.CENTER, VerticalAlignment.BOTTOM, 0f);
            }
            // Closing finishes the layout and writes the PDF into the stream, which the writer
            // leaves open.
            document.Close();
            stream.Position = 0L;
            return stream.ToArray();
        }

        /// <summary>
        /// Throws ArgumentNullException for a null model. It follows the same pipeline as
        /// ExportToPdf, but the summary shows the creation time with the date-time format and the
        /// name and document from buildModel.Input, which must therefore not be null.
        /// </summary>
        public byte[] ExportEvaluationHistoryToPdf(EvaluationHistoryBuildModel buildModel)
        {
            if (buildModel == null)
            {
                throw new ArgumentNullException(nameof(buildModel));
            }
            using MemoryStream stream = new MemoryStream();
            var pdfEventHandler = new OnLineEvaluationExporterPdfEventHandler(_localizationManager, _logoPath);
            PdfWriter writer = new PdfWriter(stream);
            writer.SetCloseStream(false);
            PdfDocument pdfDoc = new PdfDocument(writer);
            pdfDoc.AddEventHandler(PdfDocumentEvent.START_PAGE, pdfEventHandler);
            pdfDoc.AddEventHandler(PdfDocumentEvent.END_PAGE, pdfEventHandler);
            pdfDoc.GetCatalog().Put(PdfName.Creator, new PdfString(L("Ldi.Certificate.PeltafenSA")));
            pdfDoc.GetCatalog().Put(PdfName.Subject, new PdfString(L("Ldi")));
            pdfDoc.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());
            var document = new Document(pdfDoc, PageSize.A4, false);
            // The same margins as the matches report leave room for the logo at the top and the
            // page-number footer at the bottom.
            document.SetMargins(100f, 20f, 50f, 20f);

            document.Add(Header1(L("Ldi.LdiEvaluationExporterService.EvaluationHistory.Title")));
            document.Add(Header2(L("Ldi.LdiEvaluationExporterService.Title.EvaluationDetails")));
            Table tableHead = new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.CreatedOnUtc")));
            tableHead.AddCell(DataCell(buildModel.CreatedOnUtc.ToString(L("Ldi.Ui.Fmt.DateTimeFormat"))));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedName")));
            tableHead.AddCell(DataCell(buildModel.Input.Nombre ?? "-"));
            tableHead.AddCell(LabelCell(L("Ldi.LdiEvaluationExporterService.Lbl.SearchedDocument")));
            tableHead.AddCell(DataCell(buildModel.Input.Documento ?? "-"));
            document.Add(tableHead);
            document.Add(Header1(L("Ldi.LdiEvaluationExporterService.Title.Evaluations")));
            // IsNullOrEmpty treats both a null list and an empty list as having no
            // evaluations.
            if (!Abp.Collections.Extensions.CollectionExtensions.IsNullOrEmpty(buildModel.Evaluations)) AddTableOfEvaluations(document, buildModel.Evaluations);
            else document.Add(new Paragraph().SetMargins(20f, 20f, 20f, 20f).SetFontSize(12f).SetTextAlignment(TextAlignment.CENTER).SetHorizontalAlignment(HorizontalAlignment.CENTER).Add(L("Ldi.LdiEvaluationExporterService.Msg.NoEvaluations")));

            // As in the matches report, the footers are stamped after layout so that the total
            // page count is final.
            int numberOfPages = pdfDoc.GetNumberOfPages();
            Paragraph paragraphPageOf;
            for (int i = 1; i <= numberOfPages; i++)
            {
                paragraphPageOf = new Paragraph().SetFontSize(9f).Add($"{L("Ldi.LdiEvaluationExporterService.Page")}: {i}/{numberOfPages}");
                document.ShowTextAligned(paragraphPageOf, (pdfDoc.GetPage(i).GetPageSize().GetWidth() / 2f), 25f, i, TextAlignment.CENTER, VerticalAlignment.BOTTOM, 0f);
            }
            document.Close();
            stream.Position = 0L;
            return stream.ToArray();
        }

        /// <summary>
        /// Section bar: a full-width one-cell table with bold white 12-point text on black, 10
        /// points of space above it and 5 points below.
        /// </summary>
        private static Table Header1(string text)
        {
            var table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginTop(10f).SetMarginBottom(5f).UseAllAvailableWidth();
            table.AddCell(new Cell()
                .SetBold()
                .SetFontSize(12f)
                .SetFontColor(ColorConstants.WHITE)
                .SetBackgroundColor(ColorConstants.BLACK)
                .SetPaddings(2f, 4f, 2f, 4f)
                .SetBorder(Border.NO_BORDER)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));
            return table;
        }

        /// <summary>
        /// Subsection bar: bold 10-point text on light gray with a 1-point bottom rule, spaced like
        /// Header1.
        /// </summary>
        private static Table Header2(string text)
        {
            var table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginTop(10f).SetMarginBottom(5f).UseAllAvailableWidth();
            table.AddCell(new Cell()
                .SetBold()
                .SetFontSize(10f)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1f))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPaddings(2f, 4f, 2f, 4f)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));
            return table;
        }

        /// <summary>
        /// Page event handler that draws the logo in the top margin of every page as the page
        /// starts.
        /// </summary>
        private class OnLineEvaluationExporterPdfEventHandler : IEventHandler
        {
            private readonly ILocalizationManager _localizationManager;
            private readonly string _logoPath;

            public OnLineEvaluationExporterPdfEventHandler(ILocalizationManager localizationManager, string logoPath)
            {
                _localizationManager = localizationManager;
                _logoPath = logoPath;
            }

            private string L(string name)
            {
                return _localizationManager.GetString("Ldi", name);
            }

            public void HandleEvent(Event currentEvent)
            {
                PdfDocumentEvent docEvent = (PdfDocumentEvent)currentEvent;
                PdfDocument pdfDoc = docEvent.GetDocument();
                PdfPage page = docEvent.GetPage();
                // Registered for both start-page and end-page events, but only the start-page
                // event type draws; end-page events fall through and do nothing.
                if ("StartPdfPage".Equals(docEvent.GetEventType()))
                {
                    // A content stream added before the page's own stream makes the logo a
                    // background layer beneath anything drawn later on that page.
                    PdfCanvas pdfCanvasBefore = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdfDoc);
                    // The image is loaded from the path again for each page, so the file must stay
                    // readable until the export finishes.
                    Image image = new Image(iText.IO.Image.ImageDataFactory.Create(_logoPath));

                    // The box starts one third of the way across the page and is one third of the
                    // page wide, 75 points tall, with its bottom 100 points below the top. On A4
                    // (595 × 842) that is x ≈ 198, y = 742, width ≈ 198, so it fits inside the
                    // 100-point top margin.
                    Rectangle rootArea = new Rectangle(page.GetPageSize().GetWidth() / 3, page.GetPageSize().GetHeight() - 100f, page.GetPageSize().GetWidth() / 3, 75f);
                    // Closing the layout canvas finishes placing the image on the page.
                    new Canvas(pdfCanvasBefore, rootArea).Add(image).Close();
                }
            }
        }
    }
}
