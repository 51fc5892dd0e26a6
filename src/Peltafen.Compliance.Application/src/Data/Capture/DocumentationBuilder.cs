/*
 * Renders a PDF developer guide for an API import configuration and returns its bytes.
 * BuildDocumentation opens an in-memory iText document and registers a page-start handler that
 * stamps a logo on each new page. It then calls three section printers in a fixed order: a
 * configuration summary, the repository column table, and the request reference with a sample JSON
 * body. After all content is laid out, it goes back to every page to write a numbered footer,
 * which is why the document is created without immediate flushing. All visible labels come from
 * localization sources through L and LGlobal, and small static helpers build the styled cells and
 * headings.
 */
using Abp.Localization;
using Abp.Timing;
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
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Holds the localization manager, the logo path and one Courier font that is reused by every
    /// document this instance builds.
    /// </summary>
    internal class DocumentationBuilder
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly string _logoPath;
        private readonly PdfFont _monospacedFont;

        /// <summary>
        /// Validates both arguments up front: a blank logo path throws ArgumentException and a null
        /// manager throws ArgumentNullException. The logo file itself is not read until a page
        /// starts.
        /// </summary>
        public DocumentationBuilder(ILocalizationManager localizationManager, string logoPath)
        {
            if (string.IsNullOrWhiteSpace(logoPath)) { throw new ArgumentException($"'{nameof(logoPath)}' cannot be null or whitespace.", nameof(logoPath)); }

            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _logoPath = logoPath;
            // Courier is one of the standard PDF fonts, so it is created by name without a font
            // file. It is used for status codes, option input values and JSON.
            _monospacedFont = PdfFontFactory.CreateFont("Courier");
        }

        /// <summary>
        /// Returns the finished PDF as a byte array and throws ArgumentNullException for a null
        /// model. The sections read model.Configuration, model.Repository,
        /// model.RepositoryColumnsOptions, model.Host and model.Json without null checks of their
        /// own.
        /// </summary>
        public byte[] BuildDocumentation(ImportConfigurationApiDocumentaionBuilderModel model)
        {
            if (model == null)
            {
                throw new ArgumentNullException(nameof(model));
            }

            using (MemoryStream memoryStream = new())
            {
                // The handler is added before any content exists, so it also fires for the first
                // page.
                DocumentationBuilderEventHandler documentationBuilderEventHandler = new(_logoPath);

                PdfWriter pdfWritter = new(memoryStream);
                // Keeps the MemoryStream open when closing the document closes the writer, so the
                // bytes stay readable until the using block disposes the stream.
                pdfWritter.SetCloseStream(false);

                PdfDocument pdf = new(pdfWritter);
                pdf.AddEventHandler(PdfDocumentEvent.START_PAGE, documentationBuilderEventHandler);
                // These metadata entries are written into the document catalog.
                pdf.GetCatalog().Put(PdfName.Creator, new PdfString("Peltafen S.A."));
                pdf.GetCatalog().Put(PdfName.Subject, new PdfString("Documentation for developers"));
                pdf.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());

                // Passing false for immediateFlush keeps finished pages in memory. The footer loop
                // below writes onto earlier pages after layout, which needs those pages unflushed.
                Document doc = new(pdf, PageSize.A4, false);
                // Margins are top 75, right 20, bottom 50 and left 20 points. The footer is later
                // drawn at y = 25, inside the bottom margin.
                doc.SetMargins(75, 20, 50, 20);

                // Header 1
                doc.Add(Header1(L("CaptureApi.Doc.Title")));

                // Print configuration
                PrintConfigurationInfo(doc, model);

                // Print repository
                PrintRepositorySpecification(doc, model);

                // Print request documentation
                PrintRequestDocumentation(doc, model);

                // Add page numbers
                int totalPages = pdf.GetNumberOfPages();
                // The page count is taken only after every section is added, so each footer shows
                // the final total. For example, the second of four pages reads "Page: 2/4", with
                // the label localized.
                for (int pageNum = 1; pageNum <= totalPages; pageNum++)
                {
                    Paragraph footerParagraph = new Paragraph().SetFontSize(9).Add($"{L("CaptureApi.Doc.Page")}: {pageNum}/{totalPages}");

                    // Centers the footer at half the page width (297.5 points on A4) and 25 points
                    // above the bottom edge of the given page.
                    doc.ShowTextAligned(footerParagraph, pdf.GetPage(pageNum).GetPageSize().GetWidth() / 2, 25, pageNum, TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0);
                }

                // Close document
                doc.Close();

                memoryStream.Position = 0;

                // Called after doc.Close, so the writer has already flushed the complete PDF into
                // the stream.
                return memoryStream.ToArray();
            }
        }

        /// <summary>
        /// Value cell for the two-column label/value tables: 9-point text, no side padding and a
        /// thin light-gray rule on top. This matches LabelCell, so each label/value pair reads as
        /// one ruled row.
        /// </summary>
        private static Cell DataCell(string text)
        {
            return new Cell()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Plain cell for the repository grid, with 4-point padding on all sides and no border.
        /// Only the header row's rule separates rows in that grid.
        /// </summary>
        private static Cell DataCell2(string text)
        {
            return new Cell()
                .SetFontSize(9)
                .SetPaddings(4, 4, 4, 4)
                .SetBorder(Border.NO_BORDER)
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Maps a column's data type to the type name shown to API users. Several types share one
        /// name; for example, Number, Id, BigInt and Long all print "long", and Money prints
        /// "decimal". Any value not listed falls through to "string".
        /// </summary>
        private static string GetDataTypeString(DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Number:
                case DataType.Id:
                case DataType.BigInt:
                case DataType.Long: return "long";
                case DataType.Boolean: return "boolean";
                case DataType.DateTime:
                case DataType.Date: return "date";
                case DataType.Money:
                case DataType.Decimal: return "decimal";
                case DataType.Double: return "double";
                case DataType.MultipleCategoresSelector:
                case DataType.Int:
                case DataType.INT:
                case DataType.Int32:
                // The Sos providers name their int ids (EmpresaId, CuentaEmpresaId) Byte.
                case DataType.Byte:
                case DataType.Integer: return "int";
                case DataType.Short: return "short";
                case DataType.Bit: return "byte";

                default: return "string";
            }
        }

        /// <summary>
        /// Top-level heading: a full-width, one-cell table with bold 12-point white text on a black
        /// band. It is used once, for the document title.
        /// </summary>
        private static Table Header1(string text)
        {
            Table t = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginTop(10)
                .SetMarginBottom(5)
                .UseAllAvailableWidth();

            _ = t.AddCell(new Cell()
                .SetBold()
                .SetFontSize(12)
                .SetFontColor(ColorConstants.WHITE)
                .SetBackgroundColor(ColorConstants.BLACK)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));

            return t;
        }

        /// <summary>
        /// Section heading with the same table shape as Header1, but in 10-point bold on light gray
        /// with a 1-point rule beneath.
        /// </summary>
        private static Table Header2(string text)
        {
            Table t = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginTop(10)
                .SetMarginBottom(5)
                .UseAllAvailableWidth();

            _ = t.AddCell(new Cell()
                .SetBold()
                .SetFontSize(10)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPaddings(2, 4, 2, 4)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));

            return t;
        }

        /// <summary>
        /// Looks up a text in the "Data" localization source. Every section label in this class
        /// goes through it.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Data", name);
        }

        /// <summary>
        /// Looks up a text in the "Globals" source. It is used only for the yes/no values in the
        /// mandatory column.
        /// </summary>
        private string LGlobal(string name)
        {
            return _localizationManager.GetString("Globals", name);
        }

        /// <summary>
        /// Bold header cell for the repository grid, with a light-gray rule below.
        /// </summary>
        private static Cell HeaderCell(string text)
        {
            return new Cell()
                .SetBold()
                .SetFontSize(9)
                .SetPaddings(4, 4, 4, 4)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(ColorConstants.LIGHT_GRAY, 1))
                .Add(new Paragraph().Add(text));
        }

        /// <summary>
        /// Bold label cell that appends a colon, so a localized "Name" prints as "Name:".
        /// </summary>
        private static Cell LabelCell(string text)
        {
            return new Cell()
                .SetBold()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
                .Add(new Paragraph().Add(text + ":"));
        }

        /// <summary>
        /// Prints the first section: a 20/80 percent table holding the configuration name and the
        /// repository display name.
        /// </summary>
        private void PrintConfigurationInfo(Document doc, ImportConfigurationApiDocumentaionBuilderModel model)
        {
            doc.Add(Header2(L("CaptureApi.Doc.Config.Title")));

            Table t = new Table(UnitValue.CreatePercentArray(new float[] { 20, 80 }))
                .SetBorder(Border.NO_BORDER)
                .SetMarginTop(10)
                .UseAllAvailableWidth();

            t.AddCell(LabelCell(L("CaptureApi.Doc.Config.Name")));
            t.AddCell(DataCell(model.Configuration.Name));

            t.AddCell(LabelCell(L("CaptureApi.Doc.Config.Repository")));
            t.AddCell(DataCell(model.Repository.DisplayName));

            doc.Add(t);
        }

        /// <summary>
        /// Prints one header row, then one row per non-internal repository column, and finally the
        /// legends for the (1) and (2) markers used in the last column.
        /// </summary>
        private void PrintRepositorySpecification(Document doc, ImportConfigurationApiDocumentaionBuilderModel model)
        {
            doc.Add(Header2(L("CaptureApi.Doc.Repository")));
            doc.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.Description")));

            // The table has five columns and fills row by row. The five AddCell calls per column
            // must keep this order and count, or every later row shifts.
            Table t = new Table(5)
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            t.AddCell(HeaderCell(L("CaptureApi.Doc.Repository.ColumnName")));
            t.AddCell(HeaderCell(L("CaptureApi.Doc.Repository.DocumentPropertyName")));
            t.AddCell(HeaderCell(L("CaptureApi.Doc.Repository.DataType")));
            t.AddCell(HeaderCell(L("CaptureApi.Doc.Repository.Mandatory")));
            t.AddCell(HeaderCell(L("CaptureApi.Doc.Repository.MoreInfo")));

            // The stored configuration JSON is parsed once here. Its ColumnMappings are searched
            // for each column below.
            ApiImportConfiguration apiImportConfiguration = model.Configuration.SerializedImportConfiguration.DeserializeFromJson<ApiImportConfiguration>();

            // Internal columns are skipped entirely, so they get no row and no mapping lookup.
            foreach (RepositoryColumn column in model.Repository.Columns.Where(x => !x.IsInternal))
            {
                t.AddCell(DataCell2(column.Name));
                // Shows the column name converted to lower camel case.
                t.AddCell(DataCell2(column.ColumnName.ToLowerCamelCase()));
                // Columns with options always show as "string", whatever their DataType.
                t.AddCell(DataCell2(column.HasOptions ? "string" : GetDataTypeString(column.DataType)));
                // A column is reported mandatory if its key position is above zero or its
                // validation marks it mandatory. A key position of 0 with Mandatory false prints
                // the localized No.
                t.AddCell(DataCell2(column.KeyPosition > 0 || column.Validation.Mandatory ? LGlobal("Lbl.Yes") : LGlobal("Lbl.No")));

                // The more-info cell is filled by the branches below and added as the fifth cell
                // of the row. It may stay empty.
                Cell c = new Cell()
                    .SetFontSize(9)
                    .SetPaddings(4, 4, 4, 4)
                    .SetBorder(Border.NO_BORDER);

                // The mapping is matched by ColumnName and the first match wins. No match sends
                // the column to the unmapped branches further down.
                ColumnMapping? mapping = apiImportConfiguration.ColumnMappings.FirstOrDefault(x => x.ColumnName == column.ColumnName);
                if (mapping != null)
                {
                    // A constant value takes precedence: the cell gets only the (2) marker, and no
                    // default value, option mappings or limits are shown.
                    if (mapping.ConstantValue.IsPresent())
                    {
                        c.Add(new Paragraph().Add("(2)"));
                    }
                    else if (column.HasOptions)
                    {
                        // Finds this column's option list by column name. When none is found, the
                        // default value and the per-option details are left out.
                        RepositoryColumnOptions? options = model.RepositoryColumnsOptions.FirstOrDefault(x => x.ColumnName == column.ColumnName);
                        if (options != null && mapping.DefaultValue.IsPresent())
                        {
                            // The default value is printed as the display text of the matching
                            // option, not as the raw stored value. If no option has that value,
                            // nothing is printed.
                            RepositoryColumnOption? opt = options.Options.FirstOrDefault(x => x.Value == mapping.DefaultValue);
                            if (opt != null)
                            {
                                c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.DefaultValue")).Add(Convert.ToString(opt.Text)));
                            }
                        }

                        // Each option mapping prints the option's text in italics, then its
                        // accepted input values in Courier joined by ", " (inputs Y and 1 print as
                        // "Y, 1"). Mappings whose value matches no option are skipped, and with no
                        // option list only the heading is printed.
                        if (mapping.OptionsMappings.Count > 0)
                        {
                            c.Add(new Paragraph().SetFontSize(8).Add(L("CaptureApi.Doc.Repository.MoreInfo.Mappings")));
                            foreach (OptionMapping cm in mapping.OptionsMappings)
                            {
                                if (options != null)
                                {
                                    RepositoryColumnOption? opt = options.Options.FirstOrDefault(x => x.Value == cm.Value);
                                    if (opt != null)
                                    {
                                        _ = c.Add(new Paragraph().SetItalic().SetMarginTop(5).Add(opt.Text));
                                        _ = c.Add(new Paragraph().SetFont(_monospacedFont).Add(string.Join(", ", cm.InputValues)));
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // For a mapped column without options, this prints the stored default
                        // value, then any length, maximum and minimum limits, in that order.
                        if (mapping.DefaultValue.IsPresent())
                        {
                            c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.DefaultValue")).Add(mapping.DefaultValue));
                        }

                        if (column.CharacterLength.HasValue)
                        {
                            c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.CharacterLength")).Add(Convert.ToString(column.CharacterLength)));
                        }

                        if (column.Validation.MaxValue.HasValue)
                        {
                            c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.MaxValue")).Add(Convert.ToString(column.Validation.MaxValue)));
                        }

                        if (column.Validation.MinValue.HasValue)
                        {
                            c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.MinValue")).Add(Convert.ToString(column.Validation.MinValue)));
                        }
                    }
                }
                else if (column.HasOptions)
                {
                    // An unmapped column with options gets only the (1) marker; its limits are not
                    // printed.
                    c.Add(new Paragraph().Add("(1)"));
                }
                else
                {
                    // An unmapped plain column shows the same limits as the mapped branch, but
                    // without a default value.
                    if (column.CharacterLength.HasValue)
                    {
                        c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.CharacterLength")).Add(Convert.ToString(column.CharacterLength)));
                    }

                    if (column.Validation.MaxValue.HasValue)
                    {
                        c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.MaxValue")).Add(Convert.ToString(column.Validation.MaxValue)));
                    }

                    if (column.Validation.MinValue.HasValue)
                    {
                        c.Add(new Paragraph().Add(L("CaptureApi.Doc.Repository.MoreInfo.MinValue")).Add(Convert.ToString(column.Validation.MinValue)));
                    }
                }

                t.AddCell(c);
            }

            doc.Add(t);
            // The legends follow the table in a fixed order. Their texts explain the markers set
            // in the unmapped-options branch and the constant-value branch.
            doc.Add(new Paragraph().SetFontSize(9).Add("(1) ").Add(L("CaptureApi.Doc.Repository.MoreInfo.1")));
            doc.Add(new Paragraph().SetFontSize(9).Add("(2) ").Add(L("CaptureApi.Doc.Repository.MoreInfo.2")));
        }

        /// <summary>
        /// Prints the request reference on a new page, then puts the sample JSON body on a further
        /// page of its own.
        /// </summary>
        private void PrintRequestDocumentation(Document doc, ImportConfigurationApiDocumentaionBuilderModel model)
        {
            doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
            doc.Add(Header2(L("CaptureApi.Doc.Request.Title")));

            Table t = new Table(UnitValue.CreatePercentArray(new float[] { 20, 80 }))
                .SetBorder(Border.NO_BORDER)
                .UseAllAvailableWidth();

            t.AddCell(LabelCell(L("CaptureApi.Doc.Request.Method")));
            t.AddCell(DataCell("PUT"));

            t.AddCell(LabelCell(L("CaptureApi.Doc.Request.Endpoint")));
            // The endpoint combines a fixed scheme, model.Host and a fixed path. Host is therefore
            // expected as a bare host name, with no scheme and no trailing slash.
            t.AddCell(DataCell("https://" + model.Host + "/api/data/capture/v1/import"));

            t.AddCell(LabelCell(L("CaptureApi.Doc.Request.Authorization")));
            string endPoint = "https://apis.peltafen.example/#b59027fc-07c2-420e-b941-485b9a1f872e";
            Cell authCell = new Cell()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f));
            // Wrapping the text in a URI action makes it a clickable link in PDF viewers.
            Link link = new Link(endPoint, PdfAction.CreateURI(endPoint));
            _ = authCell.Add(new Paragraph().Add("Bearer Token"));
            _ = authCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Authorization.See")).Add(link));
            t.AddCell(authCell);

            t.AddCell(LabelCell(L("CaptureApi.Doc.Request.Result")));
            Cell resultCell = new Cell()
                .SetFontSize(9)
                .SetPaddings(4, 0, 4, 0)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f));
            // Each status code is printed bold in Courier, followed by its localized explanation.
            // Every code after the first gets a 5-point top margin to separate the pairs.
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().Add("HTTP 200 Ok"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.200")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("HTTP 400 BadRequest"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.400")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("HTTP 401 Unauthorized"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.401")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("HTTP 403 Forbidden"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.403")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("HTTP 409 Conflict"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.400")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("HTTP 500 InternalServerError"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.500")));
            _ = resultCell.Add(new Paragraph().SetMarginTop(10).Add(L("CaptureApi.Doc.Request.Result.Error")));
            // Sample error body. Its spaces become non-breaking spaces so the layout keeps the
            // indentation and does not wrap inside these lines. The verbatim string begins with a
            // line break.
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).Add(@"
{
    ""code"": """",
    ""message"": """",
    ""target"": """",
    ""details"": []
}".Replace(' ', '\u00a0')));
            // Lists the error code names, each bold in Courier and followed by its localized
            // explanation.
            _ = resultCell.Add(new Paragraph().SetMarginTop(10).Add(L("CaptureApi.Doc.Request.Result.ErrorCodes")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("BadRequest"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.BadRequest")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("ConfigurationInvalidated"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.ConfigurationInvalidated")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("ConfigurationInvalidatedReason"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.ConfigurationInvalidatedReason")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("InvalidJsonDocument"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.InvalidJsonDocument")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("RepositoryNotFound"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.RepositoryNotFound")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("SaveChangesFailed"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.SaveChangesFailed")));
            _ = resultCell.Add(new Paragraph().SetFont(_monospacedFont).SetBold().SetMarginTop(5).Add("ValidationException"));
            _ = resultCell.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Result.ErrorCodes.ValidationException")));
            t.AddCell(resultCell);

            doc.Add(t);

            doc.Add(new AreaBreak(AreaBreakType.NEXT_PAGE));
            doc.Add(Header2(L("CaptureApi.Doc.Request.Json")));
            doc.Add(new Paragraph().Add(L("CaptureApi.Doc.Request.Json.Description")));
            // model.Json is printed exactly as given, with spaces turned into non-breaking spaces
            // so its indentation survives. A null Json throws a NullReferenceException at the
            // Replace call.
            doc.Add(new Paragraph().SetFont(_monospacedFont).SetMarginTop(10).Add(model.Json.Replace(' ', '\u00a0')));
        }

        /// <summary>
        /// Page event handler that draws the logo near the top of each new page. It is registered
        /// only for START_PAGE.
        /// </summary>
        private class DocumentationBuilderEventHandler : IEventHandler
        {
            private readonly string _logoPath;

            public DocumentationBuilderEventHandler(string logoPath)
            {
                _logoPath = logoPath;
            }

            public void HandleEvent(Event @event)
            {
                PdfDocumentEvent docEvent = (PdfDocumentEvent)@event;
                PdfDocument pdfDoc = docEvent.GetDocument();
                PdfPage page = docEvent.GetPage();

                // The event type is checked again, so any other event type is ignored even if this
                // handler were registered for it.
                if (PdfDocumentEvent.START_PAGE.Equals(@event.GetEventType()))
                {
                    // NewContentStreamBefore places the logo beneath everything the layout later
                    // draws on the same page.
                    PdfCanvas canvas = new(page.NewContentStreamBefore(), page.GetResources(), pdfDoc);
                    // The image is loaded from the path at every page start, so an unreadable path
                    // throws while the page is being created.
                    Image img = new(ImageDataFactory.Create(_logoPath));
                    // The logo box is the middle third of the page width and 75 points tall, with
                    // its lower edge 100 points below the top. On A4 (595 x 842 points) that gives
                    // x ≈ 198, y = 742 and width ≈ 198, reaching up to y = 817.
                    Rectangle rect = new(page.GetPageSize().GetWidth() / 3, page.GetPageSize().GetHeight() - 100, page.GetPageSize().GetWidth() / 3, 75);
                    // The layout canvas fits the image into that rectangle and is closed straight
                    // after drawing this single element.
                    new Canvas(canvas, rect)
                        .Add(img)
                        .Close();
                }
            }
        }
    }
}
