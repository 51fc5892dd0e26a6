/*
 * Builds a customer KYC report as a PDF in memory with iText and returns its bytes. BuildDocument
 * sets up the writer, the catalog metadata and a page-start event handler. It then lays out a
 * title bar, the person and customer data, and, when present, addresses, corporate structure,
 * documents, dynamic form tabs and HTML comments. The page count is only known once all content is
 * placed, so it then goes back and stamps a footer on every page before closing. Labels come from
 * the "People" and "Globals" localization sources, numbers use two format objects built in the
 * constructor, and UTC dates are converted to the configured time zone before they are formatted.
 */
using Abp.Localization;
using Abp.Timing;
using Abp.Timing.Timezone;
using iText.Html2pdf;
using iText.IO.Image;
using iText.Kernel.Colors;
using iText.Kernel.Events;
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
using System.Text;
using Peltafen.Compliance.Pdf;
using Peltafen.Compliance.People;
using Peltafen.Compliance.People.Customers;

namespace Peltafen.Compliance.People.Customers
{
    /// <summary>
    /// Holds the settings and styling shared by every document it builds; each BuildDocument call
    /// creates its own stream, writer and document.
    /// </summary>
    internal class CustomerKycDocBuilder
    {
        /// <summary>
        /// Source of every label and format pattern; L reads the "People" source and LGlobals reads
        /// the "Globals" source.
        /// </summary>
        private readonly ILocalizationManager _localizationManager;
        /// <summary>
        /// Passed to the page-start event handler that BuildDocument registers.
        /// </summary>
        private readonly string _logoPath;
        /// <summary>
        /// Target zone for the UTC dates: the KYC expiry and the document validity dates.
        /// </summary>
        private readonly string _timeZoneId;
        /// <summary>
        /// Whole-number "N" format: the localized separators with no decimals, so a risk total of
        /// 57.6 prints as "58".
        /// </summary>
        private readonly NumberFormatInfo _int_nfi;
        /// <summary>
        /// Two-decimal "N" format with the same localized separators. With "," for groups and "."
        /// for decimals, 1234.5 prints as "1,234.50".
        /// </summary>
        private readonly NumberFormatInfo _dec_nfi;
        /// <summary>
        /// Background of the title bar and of the level-1 headings.
        /// </summary>
        private readonly DeviceRgb _lightBlue;
        /// <summary>
        /// Near-white gray (95% on each channel) used behind table header cells and level-2
        /// headings.
        /// </summary>
        private readonly DeviceRgb _lightGray;
        /// <summary>
        /// Created once and applied to every element converted from the HTML comments.
        /// </summary>
        private readonly PdfFont _helvetica;

        /// <summary>
        /// Validates the three inputs and builds the number formats, colours and font that every
        /// later build reuses.
        /// </summary>
        public CustomerKycDocBuilder(ILocalizationManager localizationManager, string logoPath, string timeZoneId)
        {
            // The two string checks throw ArgumentException on null, empty or whitespace. They run
            // before the localization manager's null check.
            if (string.IsNullOrWhiteSpace(logoPath))
                throw new ArgumentException("'logoPath' cannot be null or whitespace.", nameof(logoPath));

            if (string.IsNullOrWhiteSpace(timeZoneId))
                throw new ArgumentException("'timeZoneId' cannot be null or whitespace.", nameof(timeZoneId));

            // Must be assigned before the NumberFormatInfo initializers below, because LGlobals
            // reads this field to fetch the separators.
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _logoPath = logoPath;
            _timeZoneId = timeZoneId;
            // NumberGroupSizes is left at its default of groups of three digits.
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

            // Converted from the System.Drawing named colour rather than given as RGB components
            // like the gray below.
            _lightBlue = new DeviceRgb(System.Drawing.Color.LightSteelBlue);
            _lightGray = new DeviceRgb(0.95f, 0.95f, 0.95f);

            _helvetica = PdfFontFactory.CreateFont("Helvetica");
        }

        /// <summary>
        /// Lays out the whole report into a MemoryStream and returns a copy of its bytes. A null
        /// model throws ArgumentNullException. The model's Customer and its Person are dereferenced
        /// without checks, so they must be set.
        /// </summary>
        public byte[] BuildDocument(CustomerKycDocModel model)
        {
            if (model == null)
                throw new ArgumentNullException(nameof(model));

            using var stream = new MemoryStream();
            // Registered below for START_PAGE, so it runs as each new page begins, including pages
            // created while tables or comments overflow.
            var headerFooter = new DefaultEventHandler(_logoPath);
            var pdfWriter = new PdfWriter(stream);

            // Keeps the MemoryStream open when doc.Close() closes the writer. Setting Position on
            // a disposed MemoryStream throws ObjectDisposedException, so the later reset depends
            // on this.
            pdfWriter.SetCloseStream(false);

            var pdfDoc = new PdfDocument(pdfWriter);

            pdfDoc.AddEventHandler(PdfDocumentEvent.START_PAGE, headerFooter);
            pdfDoc.GetCatalog().Put(PdfName.Creator, new PdfString("Compliance One by Peltafen S.A."));
            pdfDoc.GetCatalog().Put(PdfName.Subject, new PdfString(L("CustomerKyc.Doc.Subject")));
            // Stores the creation time in the catalog as a PdfDate built from Clock.Now.
            pdfDoc.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now.Truncate()).GetPdfObject());

            // The false argument turns off immediate flushing, so finished pages stay editable.
            // The footer loop relies on that to write onto earlier pages once the total page count
            // is known.
            var doc = new Document(pdfDoc, PageSize.A4, false);

            // The margins are top 75, right 20, bottom 50, left 20. The footer drawn at y = 25
            // sits inside the 50-point bottom band, so it never overlaps the body text.
            doc.SetMargins(75, 20, 50, 20);

            // The order of these calls is the order of the sections in the PDF, and the comments
            // always come last.
            PrintHeader(doc);
            PrintPersonData(doc, model);

            // The comments section, heading included, appears only when IsPresent reports the HTML
            // text as present.
            if (model.Comments.IsPresent())
            {
                doc.Add(CreateHeading1(L("CustomerKyc.Comments.Caption")));

                // Each element converted from the HTML is forced to Helvetica 10 pt with fixed
                // margins, so the comments look uniform whatever styling the HTML carried.
                foreach (var elt in PdfHtml.ConvertToElements(model.Comments))
                {
                    elt.SetProperty(Property.FONT, _helvetica);
                    elt.SetProperty(Property.FONT_SIZE, new UnitValue(UnitValue.POINT, 10));
                    elt.SetProperty(Property.MARGIN_TOP, new UnitValue(UnitValue.POINT, 0));
                    elt.SetProperty(Property.MARGIN_LEFT, new UnitValue(UnitValue.POINT, 4));
                    elt.SetProperty(Property.MARGIN_RIGHT, new UnitValue(UnitValue.POINT, 4));
                    elt.SetProperty(Property.MARGIN_BOTTOM, new UnitValue(UnitValue.POINT, 8));

                    // Document.Add takes block elements, images and area breaks; other element
                    // kinds are skipped.
                    PdfHtml.AddTo(doc, elt);
                }
            }

            // Read only after every section has been added, so it counts all pages, including the
            // overflow pages created by long tables or comments.
            var numPages = pdfDoc.GetNumberOfPages();
            // Converted once and reused as the third footer argument on every page.
            var vencimiento = TimezoneHelper.ConvertFromUtc(model.Customer.VencimientoKYC, _timeZoneId);

            // Page numbers in iText are 1-based, so the loop runs from 1 through numPages
            // inclusive.
            for (int i = 1; i <= numPages; i++)
            {
                // The localized footer text gets the page number, the page count and the converted
                // expiry through string.Format. Placeholders for those three arguments fill in,
                // and an index above 2 would throw FormatException.
                var p = new Paragraph()
                    .SetFontSize(9)
                    .Add(L("CustomerKyc.Doc.Footer", i, numPages, vencimiento));

                // Centres the text horizontally at half the page's own width and 25 points from
                // the bottom edge, on page i, with no rotation.
                doc.ShowTextAligned(p, pdfDoc.GetPage(i).GetPageSize().GetWidth() / 2, 25, i, TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0);
            }

            // Closing the document writes the PDF trailer into the stream. Bytes are read only
            // after this.
            doc.Close();

            stream.Position = 0;

            // ToArray copies the whole buffer whatever the current Position is.
            return stream.ToArray();
        }

        /// <summary>
        /// Small gray label placed above each value. It is upper-cased with the current culture,
        /// and a null text becomes an empty addition instead of a NullReferenceException.
        /// </summary>
        private static Paragraph CreateCaptionParagraph(string text) => new Paragraph().SetFontSize(8).SetFontColor(ColorConstants.GRAY).Add(text?.ToUpper());
        /// <summary>
        /// The 8-point bottom margin separates one caption/value pair from the next caption.
        /// </summary>
        private static Paragraph CreateDataParagraph(string text) => new Paragraph().SetFontSize(10).SetMarginBottom(8f).Add(text);
        /// <summary>
        /// Same size and spacing as a data paragraph, but gray and showing the localized "not
        /// available" text, so a blank field still keeps its slot.
        /// </summary>
        private Paragraph CreateNotAvailableParagraph() => new Paragraph().SetFontColor(ColorConstants.GRAY).SetFontSize(10).SetMarginBottom(8f).Add(LGlobals("Lbl.NotAvailable"));

        /// <summary>
        /// Borderless, padded 8-point body cell. A null text is shown as an empty paragraph.
        /// </summary>
        private static Cell CreateTableCell(string text) => new Cell().SetPaddings(4, 4, 4, 4)
            .SetFontSize(8)
            .SetBorder(Border.NO_BORDER)
            .Add(new Paragraph(text ?? ""));

        /// <summary>
        /// Rounded only on its left corners. Used as the first header cell, with
        /// CreateTableHeaderCenter in between and CreateTableHeaderRight last, so the row reads as
        /// one gray bar with rounded ends.
        /// </summary>
        private Cell CreateTableHeaderLeft(string text) => new Cell()
            .SetFontSize(8)
            .SetPaddings(4, 4, 4, 4)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTopLeftRadius(new BorderRadius(4))
            .SetBorderBottomLeftRadius(new BorderRadius(4))
            .SetBackgroundColor(_lightGray)
            .Add(new Paragraph(text));

        /// <summary>
        /// Square-cornered middle segment of the header bar.
        /// </summary>
        private Cell CreateTableHeaderCenter(string text) => new Cell()
            .SetFontSize(8)
            .SetPaddings(4, 4, 4, 4)
            .SetBorder(Border.NO_BORDER)
            .SetBackgroundColor(_lightGray)
            .Add(new Paragraph(text));

        /// <summary>
        /// Closing segment of the header bar, with its right corners rounded.
        /// </summary>
        private Cell CreateTableHeaderRight(string text) => new Cell()
            .SetFontSize(8)
            .SetPaddings(4, 4, 4, 4)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTopRightRadius(new BorderRadius(4))
            .SetBorderBottomRightRadius(new BorderRadius(4))
            .SetBackgroundColor(_lightGray)
            .Add(new Paragraph(text));

        /// <summary>
        /// Full-width single-cell table used as a section heading: white 12-point text on light
        /// blue with only the top-left corner rounded.
        /// </summary>
        private Table CreateHeading1(string text)
        {
            var table = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginBottom(4)
                .UseAllAvailableWidth();

            table.AddCell(new Cell()
                .SetFontSize(12)
                .SetFontColor(ColorConstants.WHITE)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTopLeftRadius(new BorderRadius(8))
                .SetBackgroundColor(_lightBlue)
                .SetPaddings(4, 8, 4, 8)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph()
                    .Add(text)));

            return table;
        }

        /// <summary>
        /// Second heading level, used for dynamic form tabs: 10-point text on light gray. It has
        /// the same shape as CreateHeading1 but default text colour.
        /// </summary>
        private Table CreateHeading2(string text)
        {
            var table = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginBottom(4)
                .UseAllAvailableWidth();

            table.AddCell(new Cell()
                .SetFontSize(10)
                .SetBorder(Border.NO_BORDER)
                .SetBorderTopLeftRadius(new BorderRadius(8))
                .SetBackgroundColor(_lightGray)
                .SetPaddings(4, 8, 4, 8)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph()
                    .Add(text)));

            return table;
        }

        /// <summary>
        /// Third heading level, used for dynamic form groups: italic 10-point text with no
        /// background. It is static because it uses no instance fields.
        /// </summary>
        private static Table CreateHeading3(string text)
        {
            var table = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginBottom(4)
                .UseAllAvailableWidth();

            table.AddCell(new Cell()
                .SetFontSize(10)
                .SetItalic()
                .SetBorder(Border.NO_BORDER)
                .SetPaddings(4, 8, 4, 8)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph()
                    .Add(text)));

            return table;
        }

        /// <summary>
        /// Looks up a label in the "People" localization source.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("People", name);
        }

        /// <summary>
        /// Formats the "People" label with the given arguments. Any placeholder index in the label
        /// beyond the argument count throws FormatException.
        /// </summary>
        private string L(string name, params object[] args)
        {
            return string.Format(L(name), args);
        }

        /// <summary>
        /// Looks up shared labels and format patterns, such as "Fmt.Date" and the yes/no texts, in
        /// the "Globals" source.
        /// </summary>
        private string LGlobals(string name)
        {
            return _localizationManager.GetString("Globals", name);
        }

        /// <summary>
        /// Adds the report title bar: the localized subject in 18-point white text inside one
        /// full-width light-blue cell, with 12 points of space below it.
        /// </summary>
        private void PrintHeader(Document doc)
        {
            Table table1;
            Cell cell;

            table1 = new Table(1);
            table1.SetMarginBottom(12);
            table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

            cell = new Cell();
            cell.SetPaddings(4, 12, 4, 12);
            cell.SetBorder(Border.NO_BORDER);
            cell.SetBorderTopLeftRadius(new BorderRadius(8));
            cell.SetBackgroundColor(_lightBlue);

            cell.Add(new Paragraph().SetFontSize(18)
                .SetFontColor(ColorConstants.WHITE)
                .Add(L("CustomerKyc.Doc.Subject")));

            table1.AddCell(cell);

            doc.Add(table1);
        }

        /// <summary>
        /// Lays out every data section after the title. A two-column table holds the summary on the
        /// left (25%) and the customer details on the right (75%). After it come tables for
        /// addresses, top-level corporate structure entries, documents and dynamic form controls,
        /// each added only when it has content.
        /// </summary>
        private void PrintPersonData(Document doc, CustomerKycDocModel model)
        {
            string strTmp;
            string idType;
            string idDesc;
            DateTime? dtmTmp;
            Table table1;
            Table table2;
            Cell cell1;
            Cell cell2;

            // Level-1 heading with the person's name, above the two-column table.
            doc.Add(CreateHeading1(model.Customer.Person.Name));

            // The left column gets 25% of the width and the right column 75%.
            table1 = new Table(UnitValue.CreatePercentArray(new float[] { 25, 75 }));
            table1.SetMarginBottom(12);
            table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

            cell1 = new Cell()
                .SetPaddings(4, 4, 0, 4)
                .SetBorder(Border.NO_BORDER);

            // Type name and identification number joined by one space. Both are interpolated as
            // they are, with no presence check.
            strTmp = $"{model.Customer.Person.IdentificationType.Name} {model.Customer.Person.Identification}";

            cell1.Add(CreateCaptionParagraph(L("CustomerKyc.Doc.Lbl.Identification")));
            cell1.Add(CreateDataParagraph(strTmp));

            // The tax identifier pair is added only when IsPresent reports it as present.
            if (model.Customer.Person.IdTributaria.IsPresent())
            {
                cell1.Add(CreateCaptionParagraph(L("Person.Lbl.IdTributaria")));
                cell1.Add(CreateDataParagraph(model.Customer.Person.IdTributaria));
            }

            // Persiona jurídica o persona física
            strTmp = model.Customer.Person.PersonType == PersonType.Fisica
                ? L("PersonType.PersonaFisica")
                : model.Customer.Person.PersonType == PersonType.Juridica
                    ? L("PersonType.PersonaJuridica")
                    : L("PersonType.Unknown");

            cell1.Add(CreateCaptionParagraph(L("Person.Lbl.PersonType")));
            cell1.Add(CreateDataParagraph(strTmp));

            // Fecha de vencimiento de la ficha kyc
            if (model.Customer.VencimientoKYC.HasValue)
            {
                // The HasValue check guarantees a value here, so dtmTmp.Value is read directly
                // after converting to the configured zone.
                dtmTmp = TimezoneHelper.ConvertFromUtc(model.Customer.VencimientoKYC, _timeZoneId);

                cell1.Add(CreateCaptionParagraph(L("CustomerKyc.Expiration.Caption")));
                cell1.Add(CreateDataParagraph(dtmTmp.Value.ToString(LGlobals("Fmt.Date"))));
            }

            // Empresa de transporte de valores
            if (model.Customer.Person.EmpresaTrans != null)
            {
                cell1.Add(CreateCaptionParagraph(L("Person.Lbl.EmpresaTransId")));
                cell1.Add(CreateDataParagraph(model.Customer.Person.EmpresaTrans.Name));
            }

            // Sucursal asociada al transporte de valores
            if (model.Customer.Person.SucursalTrans != null)
            {
                cell1.Add(CreateCaptionParagraph(L("Person.Lbl.SucursalTransId")));
                cell1.Add(CreateDataParagraph(model.Customer.Person.SucursalTrans.Name));
            }

            // Ponderación riesgo
            cell1.Add(CreateCaptionParagraph(L("Person.Lbl.RiskEvaluation")));

            if (model.Customer.RiskAssessmentPonderacionTotal.HasValue)
            {
                var pdfDoc = doc.GetPdfDocument();
                // The 75×75 gauge gets its label from the whole-number format and its position
                // from the same total converted to double. A total of 42.4 is labelled "42" but
                // drawn at 42.4.
                var knobGauge = new KnobGauge(new Rectangle(75, 75), pdfDoc, model.Customer.RiskAssessmentPonderacionTotal.Value.ToString("N", _int_nfi) ?? "", Convert.ToDouble(model.Customer.RiskAssessmentPonderacionTotal.Value));

                // These empty data paragraphs add an 8-point gap above and below the gauge image.
                cell1.Add(CreateDataParagraph(""));
                cell1.Add(new Image(knobGauge.Draw()));
                cell1.Add(CreateDataParagraph(""));

                cell1.Add(CreateCaptionParagraph(L("Person.Lbl.RiskLevel")));
                // Builds a Globals key from the risk level value, for example "Lbl.RiskLevel.2"
                // when it is 2. Reading .Value throws InvalidOperationException if the level is
                // null while the total has a value.
                cell1.Add(CreateDataParagraph(LGlobals($"Lbl.RiskLevel.{model.Customer.RiskAssessmentIgr!.Value}")));
            }

            else
            {
                cell1.Add(CreateDataParagraph(L("Person.Lbl.NoRisk")));
            }

            table1.AddCell(cell1);

            // Reuses cell1 for the right-hand column. The earlier cell is already in table1.
            cell1 = new Cell()
                .SetPaddings(4, 0, 0, 4)
                .SetBorder(Border.NO_BORDER);

            cell1.Add(CreateHeading1(L("Customer.Title.CustomerInfo")));

            // The right column is split into two equal halves, each filled top to bottom by one
            // cell2.
            table2 = new Table(UnitValue.CreatePercentArray(new float[] { 50, 50 }));
            table2.SetMarginBottom(12);
            table2.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

            cell2 = new Cell()
                .SetPaddings(4, 4, 0, 4)
                .SetBorder(Border.NO_BORDER);

            cell2.Add(CreateCaptionParagraph(L("Customer.Ph.PrimerNombre"))); // Primer nombre / Razón social
            // The name and surname slots always appear, with the "not available" text when empty,
            // so both halves start on aligned rows.
            cell2.Add(model.Customer.PrimerNombre.IsPresent() ? CreateDataParagraph(model.Customer.PrimerNombre) : CreateNotAvailableParagraph());

            cell2.Add(CreateCaptionParagraph(L("Customer.Ph.ApellidoPaterno"))); // Apellido paterno
            cell2.Add(model.Customer.ApellidoPaterno.IsPresent() ? CreateDataParagraph(model.Customer.ApellidoPaterno) : CreateNotAvailableParagraph());

            // Fields specific to natural persons. A person type that is neither Fisica nor
            // Juridica gets neither block, in this column or in the right one.
            if (model.Customer.Person.PersonType == PersonType.Fisica)
            {
                // Fecha de nacimiento (no se usa para persona jurídica)
                if (model.Customer.FechaNacimiento.HasValue)
                {
                    // CreateCaptionParagraph upper-cases again, so the ToUpper here gives the same
                    // result.
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.FechaNacimiento").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.FechaNacimiento.Value.ToString(LGlobals("Fmt.Date"))));
                }

                // Nacionalidad (no se usa para persona jurídica)
                if (model.Customer.Nacionalidad != null)
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.NacionalidadId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Nacionalidad.Name));
                }

                // Es p.e.p.  (no se usa para persona jurídica)
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.EsPep").ToUpper()));
                // Only a stored true prints Yes. Both false and null print No.
                cell2.Add(CreateDataParagraph(model.Customer.EsPep == true ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));
            }

            if (model.Customer.Person.PersonType == PersonType.Juridica)
            {
                // Fecha de constitución de la sociedad (no se usa para persona física)
                if (model.Customer.FechaConstitucionSociedad.HasValue)
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.FechaConstitucionSociedad").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.FechaConstitucionSociedad.Value.ToString(LGlobals("Fmt.Date"))));
                }

                // Número de inscripción (no se usa para persona física
                if (model.Customer.NumeroInscripcion.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.NumeroInscripcion").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.NumeroInscripcion));
                }
            }

            // Primer e-mail
            if (model.Customer.Email1.IsPresent())
            {
                // Both e-mails use the same caption, so two addresses show as two identically
                // labelled entries.
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.Email").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Email1));
            }

            // Segundo e-mail
            if (model.Customer.Email2.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.Email").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Email2));
            }

            // Fecha de Ingreso
            if (model.Customer.FechaIngreso.HasValue)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.FechaIngreso").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.FechaIngreso.Value.ToString(LGlobals("Fmt.Date"))));
            }

            // Actividad económica
            if (model.Customer.Actividad != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.ActividadId").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Actividad.Description));
            }

            // Condición fiscal
            if (model.Customer.CondicionFiscal != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.CondicionFiscalId").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.CondicionFiscal.Description));
            }

            // Ocupación
            if (model.Customer.Ocupacion != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.OcupacionId").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Ocupacion.Description));
            }

            // Perfil transaccional
            cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.PerfilTransaccional").ToUpper()));
            // A missing value is shown as zero in the two-decimal format instead of being left
            // out, for example "0.00" when "." is the decimal separator.
            cell2.Add(CreateDataParagraph((model.Customer.PerfilTransaccional ?? decimal.Zero).ToString("N", _dec_nfi)));

            // Agrego la columna izquierda
            table2.AddCell(cell2);

            // Starts the right half of the nested table. Its padding has no right side, matching
            // the outer right column.
            cell2 = new Cell()
                .SetPaddings(4, 0, 0, 4)
                .SetBorder(Border.NO_BORDER);

            // Segundo nombre / Nombre de fantasía
            cell2.Add(CreateCaptionParagraph(L("Customer.Ph.SegundoNombre")));
            cell2.Add(model.Customer.SegundoNombre.IsPresent() ? CreateDataParagraph(model.Customer.SegundoNombre) : CreateNotAvailableParagraph());

            // Apellido materno
            cell2.Add(CreateCaptionParagraph(L("Customer.Ph.ApellidoMaterno")));
            cell2.Add(model.Customer.ApellidoMaterno.IsPresent() ? CreateDataParagraph(model.Customer.ApellidoMaterno) : CreateNotAvailableParagraph());

            if (model.Customer.Person.PersonType == PersonType.Fisica)
            {
                // Lugar de nacimiento
                if (model.Customer.LugarNacimiento.IsPresent())
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.LugarNacimiento").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.LugarNacimiento));
                }

                // Sexo
                if (model.Customer.Sexo != null)
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.SexoId").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.Sexo.Description));
                }
            }

            if (model.Customer.Person.PersonType == PersonType.Juridica)
            {
                // Fecha de inscripción del registro IGJ
                if (model.Customer.FechaInscripcion.HasValue)
                {
                    cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.FechaInscripcion").ToUpper()));
                    cell2.Add(CreateDataParagraph(model.Customer.FechaInscripcion.Value.ToString(LGlobals("Fmt.Date"))));
                }
            }

            // Es sujeto obligado igual que persona física o jurídica
            cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.EsSujetoObligado").ToUpper()));
            // As with the PEP flag, only a stored true prints Yes.
            cell2.Add(CreateDataParagraph(model.Customer.EsSujetoObligado == true ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));

            // Tipo de Sujeto Obligado igual que persona física o jurídica
            if (model.Customer.TipoSujetoObligado != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.TipoSujetoObligado").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.TipoSujetoObligado.Description));
            }

            // Primer teléfono
            if (model.Customer.Phone1.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.Phone").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Phone1));
            }

            // Segundo teléfono
            if (model.Customer.Phone2.IsPresent())
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.Phone").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.Phone2));
            }

            // Condición laboral
            if (model.Customer.CondicionLaboral != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.CondicionLaboralId").ToUpper()));
                cell2.Add(CreateDataParagraph(model.Customer.CondicionLaboral.Description));
            }

            // Oficial de cuenta
            if (model.Customer.OficialCuentaUser != null)
            {
                cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.OficialCuentaUserId").ToUpper()));
                // Joins first name and surname with one space.
                cell2.Add(CreateDataParagraph(model.Customer.OficialCuentaUser.Name + " " + model.Customer.OficialCuentaUser.Surname));
            }

            // Perfil documental
            cell2.Add(CreateCaptionParagraph(L("Customer.Lbl.PerfilDocumental").ToUpper()));
            // Missing values show as zero, like the transactional profile in the other half.
            cell2.Add(CreateDataParagraph((model.Customer.PerfilDocumental ?? decimal.Zero).ToString("N", _dec_nfi)));

            // Agrego la columna derecha
            table2.AddCell(cell2);

            // The nested two-half table goes under the "customer info" heading inside the outer
            // right cell, and that cell then completes the outer table.
            cell1.Add(table2);

            table1.AddCell(cell1);

            doc.Add(table1);

            // Each list section below is skipped entirely, heading included, when its collection
            // is empty.
            if (model.Domicilios.Count > 0)
            {
                doc.Add(CreateHeading1(L("Person.Tab.Domicilios")));

                // Five equal 20% columns: street, number, type, main flag and location.
                table1 = new Table(UnitValue.CreatePercentArray(new float[] { 20, 20, 20, 20, 20 }));
                table1.SetMarginBottom(12);
                table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

                table1.AddCell(CreateTableHeaderLeft(L("Domicilio.Col.Calle")));
                table1.AddCell(CreateTableHeaderCenter(L("Domicilio.Col.CalleNumero")));
                table1.AddCell(CreateTableHeaderCenter(L("Domicilio.Col.Tipo")));
                table1.AddCell(CreateTableHeaderCenter(L("Domicilio.Col.Principal")));
                table1.AddCell(CreateTableHeaderRight(L("Domicilio.Col.Geo")));

                foreach (var dom in model.Domicilios)
                {
                    // Joins postal code, locality, province and country, with null province or
                    // country giving empty text. Trim drops the trailing spaces, so code 1000,
                    // locality "Centro" and no province or country give "(1000) Centro".
                    strTmp = $"({dom.CodigoPostal}) {dom.Localidad} {dom.Provincia?.Name} {dom.Pais?.Name}".Trim();

                    table1.AddCell(CreateTableCell(dom.Calle));
                    table1.AddCell(CreateTableCell(dom.CalleNumero));
                    // Laboral and Legal have their own labels, and every other value is shown as
                    // Personal.
                    table1.AddCell(CreateTableCell(dom.Tipo == DomicilioType.Laboral ? L("DomicilioType.Laboral") : dom.Tipo == DomicilioType.Legal ? L("DomicilioType.Legal") : L("DomicilioType.Personal")));
                    table1.AddCell(CreateTableCell(dom.Principal ? LGlobals("Lbl.Yes") : LGlobals("Lbl.No")));
                    table1.AddCell(CreateTableCell(strTmp));
                }

                doc.Add(table1);
            }

            if (model.CorporateStructure.Count > 0)
            {
                doc.Add(CreateHeading1(L("Person.Tab.CorporateStructure")));

                // Six columns at 16 each for person, nomination type, shares, quotas, capital
                // percentage and vote percentage.
                table1 = new Table(UnitValue.CreatePercentArray(new float[] { 16, 16, 16, 16, 16, 16 }));
                table1.SetMarginBottom(12);
                table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

                table1.AddCell(CreateTableHeaderLeft(L("CorporateStructure.RelatedPersonId.Caption")));
                table1.AddCell(CreateTableHeaderCenter(L("CorporateStructure.TipoNominaId.Caption")));
                table1.AddCell(CreateTableHeaderCenter(L("CorporateStructure.CantidadAcciones.Caption")));
                table1.AddCell(CreateTableHeaderCenter(L("CorporateStructure.CantidadCuotas.Caption")));
                table1.AddCell(CreateTableHeaderCenter(L("CorporateStructure.PorcentajeCapital.Caption")));
                table1.AddCell(CreateTableHeaderRight(L("CorporateStructure.PorcentajeVotos.Caption")));

                // Only entries without a ParentId are listed. Entries that have a parent are not
                // shown in this table.
                foreach (var corp in model.CorporateStructure.Where(x => !x.ParentId.HasValue))
                {
                    table1.AddCell(CreateTableCell(corp.RelatedPerson.Name));
                    table1.AddCell(CreateTableCell(corp.TipoNomina.Description));
                    // A null count prints a plain "0". Otherwise counts use the whole-number
                    // format and the percentages below use two decimals, so 12.5 prints as "12.50"
                    // when "." is the decimal separator.
                    table1.AddCell(CreateTableCell(corp.CantidadAcciones == null ? "0" : corp.CantidadAcciones.Value.ToString("N", _int_nfi)));
                    table1.AddCell(CreateTableCell(corp.CantidadCuotas == null ? "0" : corp.CantidadCuotas.Value.ToString("N", _int_nfi)));
                    table1.AddCell(CreateTableCell(corp.PorcentajeCapital == null ? "0" : corp.PorcentajeCapital.Value.ToString("N", _dec_nfi)));
                    table1.AddCell(CreateTableCell(corp.PorcentajeVotos == null ? "0" : corp.PorcentajeVotos.Value.ToString("N", _dec_nfi)));
                }

                doc.Add(table1);
            }

            if (model.Documents.Count > 0)
            {
                doc.Add(CreateHeading1(L("CustomerDocument.SubHeader.Title")));

                // Five equal columns for document type, state, valid-from, valid-to and
                // description.
                table1 = new Table(UnitValue.CreatePercentArray(new float[] { 20, 20, 20, 20, 20 }));
                table1.SetMarginBottom(12);
                table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

                table1.AddCell(CreateTableHeaderLeft(L("CustomerDocument.Lbl.DocumentTypeId")));
                table1.AddCell(CreateTableHeaderCenter(L("CustomerDocument.Lbl.Estado")));
                table1.AddCell(CreateTableHeaderCenter(L("CustomerDocument.Lbl.VigenciaDesde")));
                table1.AddCell(CreateTableHeaderCenter(L("CustomerDocument.Lbl.VigenciaHasta")));
                table1.AddCell(CreateTableHeaderRight(L("CustomerDocument.Lbl.Description")));

                foreach (var dto in model.Documents)
                {
                    table1.AddCell(CreateTableCell(dto.DocumentType.Description));

                    // Customer document state
                    strTmp = dto.Estado == DocumentState.Missing
                        ? LGlobals("DocumentState.0")
                        : dto.Estado == DocumentState.Present
                            ? LGlobals("DocumentState.1")
                            : dto.Estado == DocumentState.Expired
                                ? LGlobals("DocumentState.2")
                                : dto.Estado == DocumentState.Rejected
                                    ? LGlobals("DocumentState.3")
                                    : LGlobals("DocumentState.4");

                    table1.AddCell(CreateTableCell(strTmp));

                    // Each validity date is converted to the configured zone. A null result leaves
                    // an empty cell, otherwise the "Fmt.Date" pattern is applied.
                    dtmTmp = TimezoneHelper.ConvertFromUtc(dto.VigenciaDesde, _timeZoneId);
                    table1.AddCell(CreateTableCell(dtmTmp == null ? "" : dtmTmp.Value.ToString(LGlobals("Fmt.Date"))));

                    dtmTmp = TimezoneHelper.ConvertFromUtc(dto.VigenciaHasta, _timeZoneId);
                    table1.AddCell(CreateTableCell(dtmTmp == null ? "" : dtmTmp.Value.ToString(LGlobals("Fmt.Date"))));

                    table1.AddCell(CreateTableCell(dto.Description ?? ""));
                }

                doc.Add(table1);
            }

            // The section appears only when a form view exists and has at least one tab.
            if (model.CustomerDynamicFormView != null && model.CustomerDynamicFormView.Tabs.Any())
            {
                doc.Add(CreateHeading1(L("CustomerKyc.Doc.Lbl.Others")));

                foreach (var tabView in model.CustomerDynamicFormView.Tabs)
                {
                    // Each tab gets a level-2 heading, and each of its groups gets a level-3
                    // heading followed by its own three-column table.
                    doc.Add(CreateHeading2(tabView.Label));

                    foreach (var groupView in tabView.Groups)
                    {
                        doc.Add(CreateHeading3(groupView.Legend));

                        // Controls fill the table three per row in order, so four controls give
                        // one full row and a second row with a single cell.
                        table1 = new Table(UnitValue.CreatePercentArray(new float[] { 33, 33, 33 }));
                        table1.SetMarginBottom(12);
                        table1.SetBorder(Border.NO_BORDER).UseAllAvailableWidth();

                        foreach (var controlView in groupView.Controls)
                        {
                            cell1 = new Cell()
                                .SetPaddings(4, 4, 0, 4)
                                .SetBorder(Border.NO_BORDER);

                            cell1.Add(CreateCaptionParagraph(controlView.Label));
                            // Every control keeps its cell. A blank value shows the gray "not
                            // available" text, so the grid keeps its positions.
                            cell1.Add(controlView.Value.IsPresent() ? CreateDataParagraph(controlView.Value) : CreateNotAvailableParagraph());

                            table1.AddCell(cell1);
                        }

                        // Added once the group's controls are all placed, one table per group.
                        doc.Add(table1);
                    }
                }
            }
        }
    }
}
