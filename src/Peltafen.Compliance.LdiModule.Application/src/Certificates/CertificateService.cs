/*
 * Renders an evaluation certificate as an in-memory PDF with iText and returns its bytes.
 * BuildPdfCertificate drives everything. It reads the stored search terms and prints the search
 * summary through PrintSearchInfo. It then optionally adds opinion and comments HTML, and chooses
 * between a no-results message, a nothing-to-print message, or per-match pages written by
 * PrintResult. Header1, Header2, LabelCell and DataCell give the tables a shared look, and the
 * cell helpers reuse the Helvetica font created in the constructor. Page numbers are stamped last,
 * once the final page count is known, which relies on the layout document not flushing pages
 * early.
 */
using Abp;
using Abp.Configuration;
using Abp.Localization;
using Abp.Timing;
using Abp.Timing.Timezone;
using iText.Html2pdf;
using iText.IO.Font;
using iText.IO.Font.Constants;
using iText.IO.Image;
using iText.Kernel.Events;
using iText.Kernel.Font;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Action;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Peltafen.Compliance.LdiModule.SearchEngines;
using Peltafen.Compliance.Pdf;

namespace Peltafen.Compliance.LdiModule.Certificates
{
    /// <summary>
    /// Fields are set once in the constructor; each BuildPdfCertificate call creates its own
    /// stream, writer and documents.
    /// </summary>
    public sealed class CertificateService
    {
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Time zone id that PrintSearchInfo uses to convert stored UTC timestamps for display.
        /// </summary>
        private readonly string _timeZoneId;
        /// <summary>
        /// Standard Helvetica font applied by the cell helpers, Header2 and the converted HTML
        /// elements; Header1 does not set it.
        /// </summary>
        private readonly PdfFont _font;

        public CertificateService(ILocalizationManager localizationManager, string timeZoneId)
        {
            // Every text in the certificate comes through this manager, so a null one is rejected
            // at construction rather than failing mid-document.
            this._localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            // A null time zone id falls back to "UTC", so the certificate dates are then shown
            // unconverted.
            this._timeZoneId = timeZoneId ?? "UTC";
            this._font = PdfFontFactory.CreateFont(StandardFonts.HELVETICA);
        }

        /// <summary>
        /// Looks up a text in the "Ldi" localization source; every label, message and date format
        /// string in the certificate is read through here.
        /// </summary>
        private string L(string name)
        {
            return this._localizationManager.GetString("Ldi", name);
        }

        /// <summary>
        /// Builds the whole certificate and returns the finished PDF bytes. A null model throws
        /// ArgumentNullException; other parts of the model such as Evaluation, Input and Matches
        /// are dereferenced without checks.
        /// </summary>
        public byte[] BuildPdfCertificate(CertificateBuildModel buildModel)
        {
            if (buildModel == null)
            {
                throw new ArgumentNullException(nameof(buildModel));
            }

            var jsonOptions = new JsonSerializerOptions();
            jsonOptions.Converters.Add(new SourcesSearchTermsJsonConverter());
            // A missing clob object is replaced on the caller's model itself, so later reads of
            // Opinion and SerializedSourcesSearchRequest do not hit null.
            if (buildModel.EvaluationClobData == null) {
                buildModel.EvaluationClobData = new EvaluationClobData();
            }
            // A null serialized request becomes "{}", giving a terms object with default values;
            // the custom converter is registered for this read only.
            var sourcesSearchRequest = JsonSerializer.Deserialize<SourcesSearchTerms>(buildModel.EvaluationClobData.SerializedSourcesSearchRequest ?? "{}", jsonOptions);

            // Cleared once an opinion or comments section is printed; it then blocks the
            // nothing-to-print message, so a certificate showing opinion or comments does not also
            // claim that nothing was printable.
            bool can_print_result = true;

            using (var memory = new MemoryStream())
            {
                {
                    // One handler instance receives both the page start and page end events and is
                    // built from the full model.
                    var eventHandler = new CertificateEventHandler(this._localizationManager, buildModel);
                    var writer = new PdfWriter(memory);
                    // Keeps the MemoryStream open when doc.Close closes the writer; setting
                    // memory.Position after Close would otherwise fail on a disposed stream.
                    writer.SetCloseStream(false);
                    var document = new PdfDocument(writer);
                    document.AddEventHandler(PdfDocumentEvent.START_PAGE, eventHandler);
                    document.AddEventHandler(PdfDocumentEvent.END_PAGE, eventHandler);

                    // Author is the evaluator's full name, falling back to the creator's when
                    // nobody has evaluated yet.
                    document.GetCatalog().Put(PdfName.Author, new PdfString(buildModel.Evaluation.EvaluatedBy?.FullName ?? buildModel.Evaluation.CreatedBy?.FullName));
                    document.GetCatalog().Put(PdfName.Creator, new PdfString(this.L("Ldi.Certificate.PeltafenSA")));
                    document.GetCatalog().Put(PdfName.Subject, new PdfString(this.L("Ldi")));
                    // Creation date comes from Abp's Clock, so it follows the clock provider the
                    // application configures.
                    document.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());

                    // immediateFlush is false so laid-out pages stay in memory; the page-number
                    // loop at the end writes onto every earlier page, which needs them not yet
                    // flushed.
                    var doc = new Document(document, PageSize.A4, false);
                    // Margins in points: top, right, bottom, left. The 30 point bottom margin
                    // leaves room for the page number drawn 25 points above the bottom edge.
                    doc.SetMargins(75, 20, 30, 20);

                    // The search summary is always printed first, before opinion, comments or
                    // results.
                    this.PrintSearchInfo(doc, buildModel, sourcesSearchRequest);

                    // Number of matches that would be listed. Example: 2 positive, 3 negative and
                    // 1 not-evaluated match give 2, or 6 when negative results are included, since
                    // the second count takes every non-positive match.
                    int countForPrint = buildModel.Matches.Count(x => x.EvaluationResult == EvaluationResultType.MatchEvaluated);
                    if (buildModel.Input.IncludeNegativeResults)
                    {
                        countForPrint += buildModel.Matches.Count(x => x.EvaluationResult != EvaluationResultType.MatchEvaluated);
                    }

                    // Opinion section: a header always, then the HTML opinion, or a localized
                    // placeholder when the opinion is empty.
                    if (buildModel.Input.IncludeOpinion) {
                        doc.Add(Header1(this.L("Ldi.Certificate.Opinion")));
                        if (buildModel.EvaluationClobData.Opinion.IsPresent()) {
                            // Opinion text is HTML; each converted element gets the document font,
                            // 9 point size and fixed vertical margins so it matches the rest of
                            // the certificate. Block elements, images and area breaks are added;
                            // other element kinds are skipped.
                            foreach (var element in PdfHtml.ConvertToElements(buildModel.EvaluationClobData.Opinion)) {
                                element.SetProperty(Property.FONT, this._font);
                                element.SetProperty(Property.FONT_SIZE, new UnitValue(UnitValue.POINT, 9));
                                element.SetProperty(Property.MARGIN_TOP, new UnitValue(UnitValue.POINT, 0));
                                element.SetProperty(Property.MARGIN_BOTTOM, new UnitValue(UnitValue.POINT, 10));
                                PdfHtml.AddTo(doc, element);
                            }
                        }
                        else {
                            doc.Add(new Paragraph()
                                .SetFontSize(9)
                                .Add(this.L("Ldi.Certificate.Opinion.Empty")));
                        }
                        can_print_result = false;
                    }

                    // Comments come from the request input, not the stored clob, and are styled
                    // like the opinion but at 10 points instead of 9.
                    if (buildModel.Input.Comments.IsPresent()) {
                        doc.Add(Header1(this.L("Ldi.Certificate.Comments")));
                        foreach (var element in PdfHtml.ConvertToElements(buildModel.Input.Comments)) {
                            element.SetProperty(Property.FONT, this._font);
                            element.SetProperty(Property.FONT_SIZE, new UnitValue(UnitValue.POINT, 10));
                            element.SetProperty(Property.MARGIN_TOP, new UnitValue(UnitValue.POINT, 0));
                            element.SetProperty(Property.MARGIN_BOTTOM, new UnitValue(UnitValue.POINT, 10));
                            PdfHtml.AddTo(doc, element);
                        }
                        can_print_result = false;
                    }

                    // MatchCount from the evaluation, not the Matches list, decides this branch; a
                    // zero count prints the no-results text even when opinion or comments were
                    // shown.
                    if (buildModel.Evaluation.MatchCount == 0)
                    {
                        doc.Add(new Paragraph()
                            .SetMargins(52, 10, 0, 10)
                            .SetFontSize(16)
                            .SetTextAlignment(TextAlignment.CENTER)
                            .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                            .Add(this.L("Ldi.Certificate.NoResultsText0"))
                        );
                        doc.Add(new Paragraph()
                            .SetMargins(0, 40, 52, 50)
                            .SetTextAlignment(TextAlignment.CENTER)
                            .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                            .Add(this.L("Ldi.Certificate.NoResultsText1"))
                        );
                    }
                    else if (countForPrint == 0 && can_print_result)
                    {
                        doc.Add(new Paragraph()
                            .SetMargins(52, 10, 0, 10)
                            .SetFontSize(16)
                            .SetTextAlignment(TextAlignment.CENTER)
                            .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                            .Add(this.L("Ldi.Certificate.NoResultsToPrintText0"))
                        );
                        doc.Add(new Paragraph()
                            .SetMargins(0, 50, 52, 50)
                            .SetTextAlignment(TextAlignment.CENTER)
                            .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                            .Add(this.L("Ldi.Certificate.NoResultsToPrintText1"))
                        );
                    }
                    else
                    {
                        // This branch is also reached with countForPrint 0 once opinion or
                        // comments were printed. The lists below are then empty, and for a
                        // negative evaluation without negatives requested, only this notice
                        // appears.
                        if (buildModel.Evaluation.EvaluationResult == EvaluationResultType.NegativeResult && !buildModel.Input.IncludeNegativeResults)
                        {
                            doc.Add(new Paragraph()
                                .SetMargins(52, 50, 52, 50)
                                .SetTextAlignment(TextAlignment.CENTER)
                                .SetHorizontalAlignment(HorizontalAlignment.CENTER)
                                .Add(this.L("Ldi.Certificate.NegativeResultsNotRequested"))
                            );
                        }
                        // Each section starts on a new page, and every further match in it gets a
                        // page of its own.
                        var items = buildModel.Matches.Where(x => x.EvaluationResult == EvaluationResultType.MatchEvaluated).ToList();
                        if (items.Count > 0)
                        {
                            string header = string.Format("{0} ({1})", this.L("Ldi.Certificate.Match.PositiveHeader"), items.Count);
                            doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                            doc.Add(Header1(header));
                            // The index restarts at 0 in each section, so the number PrintResult
                            // shows begins at 1 again per section.
                            for (int i = 0; i < items.Count; i += 1)
                            {
                                // No break before the first match keeps it on the page that
                                // carries the section header.
                                if (i > 0)
                                {
                                    doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                                }
                                this.PrintResult(doc, i, buildModel.Evaluation, items[i]);
                            }
                        }

                        if (buildModel.Input.IncludeNegativeResults)
                        {
                            // Only NegativeResult and MatchNotEvaluated matches get sections here;
                            // both follow the positive list and share its layout.
                            var itemsNegative = buildModel.Matches.Where(x => x.EvaluationResult == EvaluationResultType.NegativeResult).ToList();
                            if (itemsNegative.Count > 0)
                            {
                                string header = string.Format("{0} ({1})", this.L("Ldi.Certificate.Match.NegativeHeader"), itemsNegative.Count);
                                doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                                doc.Add(Header1(header));
                                for (int i = 0; i < itemsNegative.Count; i += 1)
                                {
                                    if (i > 0)
                                    {
                                        doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                                    }
                                    this.PrintResult(doc, i, buildModel.Evaluation, itemsNegative[i]);
                                }
                            }

                            var itemsNotEvaluated = buildModel.Matches.Where(x => x.EvaluationResult == EvaluationResultType.MatchNotEvaluated).ToList();
                            if (itemsNotEvaluated.Count > 0)
                            {
                                string header = string.Format("{0} ({1})", this.L("Ldi.Certificate.Match.NotEvaluatesHeader"), itemsNotEvaluated.Count);
                                doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                                doc.Add(Header1(header));
                                for (int i = 0; i < itemsNotEvaluated.Count; i += 1)
                                {
                                    if (i > 0)
                                    {
                                        doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
                                    }
                                    this.PrintResult(doc, i, buildModel.Evaluation, itemsNotEvaluated[i]);
                                }
                            }
                        }
                    }

                    // Runs after all content is added, so n is the final page count. Each page
                    // gets "label: i/n" right-aligned 20 points from its right edge and 25 points
                    // above its bottom, using that page's own size. Example: the third of five
                    // pages shows 3/5.
                    int n = document.GetNumberOfPages();
                    for (int i = 1; i <= n; i++)
                    {
                        Paragraph p = new Paragraph()
                            .SetFontSize(9)
                            .Add(string.Format("{0}: {1}/{2}", this.L("Ldi.Certificate.Page"), i, n));
                        doc.ShowTextAligned(p, document.GetPage(i).GetPageSize().GetWidth() - 20, 25, i, TextAlignment.RIGHT, VerticalAlignment.MIDDLE, 0);
                    }

                    // Closing the layout document flushes every page and finishes the PDF into
                    // memory; the bytes are read only after this, so they hold the complete file.
                    doc.Close();
                    memory.Position = 0;
                }

                return memory.ToArray();
            }
        }

        /// <summary>
        /// Value cell holding a clickable link, styled exactly like the text DataCell so link rows
        /// line up with the others.
        /// </summary>
        private Cell DataCell(Link link)
        {
            return new Cell()
                    .SetFont(this._font)
                    .SetFontSize(9)
                    .SetPaddings(4, 0, 4, 0)
                    .SetBorder(Border.NO_BORDER)
                    .SetBorderTop(new SolidBorder(iText.Kernel.Colors.ColorConstants.LIGHT_GRAY, 0.5f))
                    .Add(new Paragraph().Add(link));
        }

        /// <summary>
        /// Value cell for plain text: 9 point Helvetica, 4 point vertical padding, no border except
        /// a thin light-gray top rule that separates the table rows.
        /// </summary>
        private Cell DataCell(string text) {
            return new Cell()
                .SetFont(this._font)
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(iText.Kernel.Colors.ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Section header: one full-width cell with bold 12 point white text on black. No font is
        /// set here, so the text does not use _font.
        /// </summary>
        private static Table Header1(string text) {
            var table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginTop(10).SetMarginBottom(5).UseAllAvailableWidth();
            table.AddCell(new Cell()
                .SetBold()
                .SetFontSize(12)
                .SetFontColor(iText.Kernel.Colors.ColorConstants.WHITE)
                .SetBackgroundColor(iText.Kernel.Colors.ColorConstants.BLACK)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text))
            );
            return table;
        }

        /// <summary>
        /// Sub-section header: bold 10 point Helvetica on light gray with a 1 point bottom rule,
        /// spaced like Header1.
        /// </summary>
        private Table Header2(string text)
        {
            var table = new Table(1).SetBorder(Border.NO_BORDER).SetMarginTop(10).SetMarginBottom(5).UseAllAvailableWidth();
            table.AddCell(new Cell()
                .SetBold()
                .SetFont(this._font)
                .SetFontSize(10)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1))
                .SetBackgroundColor(iText.Kernel.Colors.ColorConstants.LIGHT_GRAY)
                .SetPaddings(2, 4, 2, 4)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text))
            );
            return table;
        }

        /// <summary>
        /// Left-column label cell, bold, with a colon appended to the localized text, so "Name" is
        /// shown as "Name:".
        /// </summary>
        private Cell LabelCell(string text)
        {
            return new Cell()
                .SetBold()
                .SetFont(this._font)
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(iText.Kernel.Colors.ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text + ":"));
        }
        /// <summary>
        /// Prints one match as a numbered title followed by a two-column label/value table. index
        /// is zero-based within its section and shown as index + 1. Rows come in a fixed order, and
        /// optional ones are left out when their value is absent.
        /// </summary>
        private void PrintResult(Document doc, int index, Evaluation evaluation, EvaluationMatch match)
        {
            // Two 50% columns but only one cell is added, so the number and its dotted underline
            // take the left half.
            var title = new Table(UnitValue.CreatePercentArray(new[] { 50f, 50f }))
                .SetBorder(Border.NO_BORDER)
                .SetMargins(25, 0, 25, 0)
                .UseAllAvailableWidth();
            title.AddCell(new Cell()
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new DottedBorder(1))
                .Add(new Paragraph()
                    .SetFontSize(14)
                    .Add((index + 1).ToString())
                )
            );
            doc.Add(title);

            string level;
            // Score bands: below 50, from 50 up to but not including 75, from 75 up to but not
            // including 95, and 95 or more. Example: 74 falls in the second band (Medio key), 95
            // in the last (Muyalto key). The raw score is printed next to the level.
            if (match.Score < 50)
            {
                level = this.L("Ldi.Certificate.Level.Bajo");
            }
            else if (match.Score >= 50 && match.Score < 75)
            {
                level = this.L("Ldi.Certificate.Level.Medio");
            }
            else if (match.Score >= 75 && match.Score < 95)
            {
                level = this.L("Ldi.Certificate.Level.Alto");
            }
            else
            {
                level = this.L("Ldi.Certificate.Level.Muyalto");
            }

            string byDocument;
            // Found when the match came through the document; otherwise the text tells whether the
            // evaluation searched by document at all.
            if (match.IsDocumentMatch)
            {
                byDocument = this.L("Ldi.Certificate.ByDocument.Found");
            }
            else
            {
                if (evaluation.IsSearchByDocument())
                {
                    byDocument = this.L("Ldi.Certificate.ByDocument.NotFound");
                }
                else
                {
                    byDocument = this.L("Ldi.Certificate.ByDocument.NotSearched");
                }
            }

            // 25/75 split with labels left and values right; every row adds one LabelCell and then
            // one DataCell, so the pairs stay aligned.
            var data = new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Level")));
            data.AddCell(this.DataCell($"{level} ({match.Score})"));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.ByDocument")));
            data.AddCell(this.DataCell(byDocument));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.SourceKind")));
            data.AddCell(this.DataCell(match.SourceKind.Legend));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Name")));
            // A null name gives an empty value cell, so the row is still printed.
            data.AddCell(this.DataCell(match.Name ?? string.Empty));
            if (match.Document.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Document")));
                data.AddCell(this.DataCell(match.Document));
            }
            if (match.IdTributaria.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.IdTributaria")));
                data.AddCell(this.DataCell(match.IdTributaria));
            }
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Source")));
            data.AddCell(this.DataCell(match.Source.Caption));


            // Hit fields come from the match's stored JSON response, read with default serializer
            // options, unlike the search terms, which use a custom converter.
            var hit = JsonSerializer.Deserialize<Hit>(match.SerializedResponseDocument);

            // The date is left blank when it is missing or equals DateTime.MinValue; the format
            // string itself is localized.
            string dateString = hit.FechaNovedad.HasValue && hit.FechaNovedad.Value != DateTime.MinValue ? hit.FechaNovedad.Value.ToString(this.L("Ldi.Certificate.DateFormat")) : string.Empty;

            // A URL that makes link creation throw is dropped instead of failing the whole
            // certificate, and its row is then omitted. The link text is the raw URL.
            Link urlLink = null;
            if (!string.IsNullOrWhiteSpace(hit.Url))
            {
                try
                {
                    urlLink = new Link(hit.Url, PdfAction.CreateURI(hit.Url));
                }
                catch (Exception)
                {
                    urlLink = null;
                }
            }

            // The origin URL gets the same handling, independent of the first link.
            Link urlOrigenLink = null;
            if (!string.IsNullOrWhiteSpace(hit.UrlOrigen))
            {
                try
                {
                    urlOrigenLink = new Link(hit.UrlOrigen, PdfAction.CreateURI(hit.UrlOrigen));
                }
                catch (Exception)
                {
                    urlOrigenLink = null;
                }
            }

            // The description row comes before the date row; the date row is always printed, even
            // when its value is empty.
            if (!string.IsNullOrWhiteSpace(match.Source.Description))
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.SourceDescription")));
                data.AddCell(this.DataCell(match.Source.Description));
            }
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.FechaNovedad")));
            data.AddCell(this.DataCell(dateString));

            if (urlLink != null) {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Link")));
                data.AddCell(this.DataCell(urlLink));
            }

            if (urlOrigenLink != null) {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.LinkOrigen")));
                data.AddCell(this.DataCell(urlOrigenLink));
            }

            if (hit.Institucion.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Institucion")));
                data.AddCell(this.DataCell(hit.Institucion));
            }
            if (hit.Cargo.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Cargo")));
                data.AddCell(this.DataCell(hit.Cargo));
            }
            if (hit.Relacion.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Relacion")));
                data.AddCell(this.DataCell(hit.Relacion));
            }
            if (hit.Domicilio.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Domicilio")));
                data.AddCell(this.DataCell(hit.Domicilio));
            }
            if (hit.SdnId.IsPresent()) {
                // SdnId is shown under the Codigo label.
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Codigo")));
                data.AddCell(this.DataCell(hit.SdnId));
            }
            if (hit.Pais.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Pais")));
                data.AddCell(this.DataCell(hit.Pais));
            }
            if (hit.Observaciones.IsPresent())
            {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Observaciones")));
                data.AddCell(this.DataCell(hit.Observaciones));
            }
            if (match.Labels.IsPresent()) {
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.Labels")));
                data.AddCell(this.DataCell(match.Labels));
            }
            doc.Add(data);
        }

        /// <summary>
        /// Writes the first block of the certificate: the title header, a table of what was
        /// searched, and a table of the evaluation outcome. All values are formatted first, then
        /// laid out.
        /// </summary>
        private void PrintSearchInfo(Document doc, CertificateBuildModel buildModel, SourcesSearchTerms terms)
        {
            // Used with the "N" format below: no decimals and comma grouping, regardless of the
            // server culture. Example: a match count of 12345 prints as 12,345.
            NumberFormatInfo numberFormatInfo = new NumberFormatInfo()
            {
                NumberDecimalDigits = 0,
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ","
            };

            // Shows both similarity factors side by side, e.g. 80 and 70 give "80 / 70".
            string factorSimilitud = $"{terms.FactorSimilitud} / {terms.FactorSimilitudInverso}";
            string idstr = buildModel.Evaluation.Id.ToString("N", numberFormatInfo);
            string matchCount = buildModel.Evaluation.MatchCount.ToString("N", numberFormatInfo);
            // Result texts are looked up by a key built from the enum member name, e.g. a member
            // named X is read from "Ldi.MatchResult.X".
            string resultado = this.L("Ldi.MatchResult." + Enum.GetName(buildModel.Evaluation.SystemResult));
            string evaluationResult = this.L("Ldi.EvaluationResultType." + Enum.GetName(buildModel.Evaluation.EvaluationResult));
            // The evaluator is shown as Name plus Surname, unlike the PDF author, which uses
            // FullName; without an evaluator the not-evaluated text is shown.
            string evaluatedBy = buildModel.Evaluation.EvaluatedBy == null ? this.L("Ldi.Certificate.EvaluationInfo.NotEvaluated") : (buildModel.Evaluation.EvaluatedBy.Name + " " + buildModel.Evaluation.EvaluatedBy.Surname);

            // Stored UTC times are converted to the configured zone; a null result leaves the cell
            // empty.
            DateTime? createdOnValue = TimezoneHelper.ConvertFromUtc(buildModel.Evaluation.CreatedOnUtc, this._timeZoneId);
            string createdOn = createdOnValue.HasValue ? createdOnValue.Value.ToString(this.L("Ldi.Certificate.DateTimeFormat")) : string.Empty;

            DateTime? evaluatedOnValue = TimezoneHelper.ConvertFromUtc(buildModel.Evaluation.EvaluatedOnUtc, this._timeZoneId);
            string evaluatedOn = evaluatedOnValue.HasValue ? evaluatedOnValue.Value.ToString(this.L("Ldi.Certificate.DateTimeFormat")) : string.Empty;

            doc.Add(Header1(this.L("Ldi.Certificate.Title")));

            doc.Add(this.Header2(this.L("Ldi.Certificate.SearchedData")));

            var data = new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f })).SetBorder(Border.NO_BORDER).UseAllAvailableWidth();
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.NombreBuscado")));
            // Missing search inputs print as "-" so each row stays visible.
            data.AddCell(this.DataCell(buildModel.Evaluation.SearchedName ?? "-"));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.DocumentoBuscado")));
            data.AddCell(this.DataCell(buildModel.Evaluation.SearchedDocument ?? "-"));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.IdTributariaBuscada")));
            data.AddCell(this.DataCell(buildModel.Evaluation.SearchedIdTributaria ?? "-"));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.FactorSimilitudBuscado")));
            data.AddCell(this.DataCell(factorSimilitud));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationId")));
            data.AddCell(this.DataCell(idstr));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.CreatedOnUtc")));
            data.AddCell(this.DataCell(createdOn));

            // The sources row appears only when requested and when the terms list some. Each
            // source is matched by name against the model's sources. A known source whose kind
            // code is "NOT" is skipped, an unknown one is printed through its own ToString, and
            // the rest print their caption. Example: A, B and C with B skipped give "A / C".
            if (buildModel.Input.IncludeSearchedSources && terms.Sources != null) {
                string and = string.Empty;
                StringBuilder buffer = new StringBuilder(2048);
                foreach (var source in terms.Sources) {
                    var sourceInfo = buildModel.Sources.FirstOrDefault(x => x.Name == source.Name);
                    if (sourceInfo == null || !"NOT".Equals(sourceInfo.Kind.Code)) {
                        buffer.Append(and);
                        buffer.Append(sourceInfo == null ? (object)source : sourceInfo.Caption);
                        // The separator is set after the first appended entry, so it appears only
                        // between entries, never before the first.
                        if (string.IsNullOrWhiteSpace(and)) {
                            and = " / ";
                        }
                    }
                }
                data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.Sources")));
                data.AddCell(this.DataCell(buffer.ToString()));
            }

            doc.Add(data);

            doc.Add(this.Header2(this.L("Ldi.Certificate.EvaluationInfo")));

            // The second table has 25 points of space after it, separating the search summary from
            // what follows.
            data = new Table(UnitValue.CreatePercentArray(new[] { 25f, 75f })).SetBorder(Border.NO_BORDER).SetMarginBottom(25).UseAllAvailableWidth();
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.MatchCount")));
            data.AddCell(this.DataCell(matchCount));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.SystmResult")));
            data.AddCell(this.DataCell(resultado));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.EvaluationResult")));
            data.AddCell(this.DataCell(evaluationResult));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.EvaluatedBy")));
            data.AddCell(this.DataCell(evaluatedBy));
            data.AddCell(this.LabelCell(this.L("Ldi.Certificate.EvaluationInfo.EvaluatedOnUtc")));
            data.AddCell(this.DataCell(evaluatedOn));

            doc.Add(data);
        }
    }
}
