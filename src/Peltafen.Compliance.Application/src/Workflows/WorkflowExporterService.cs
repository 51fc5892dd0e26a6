/*
 * Renders a workflow file as an A4 PDF certificate and returns its bytes. ExportToPdf opens a
 * writer over a memory stream and registers a start-page handler that paints the logo. It then
 * writes the event data table and hands the jobs to AddJobs, which emits a dated heading, a
 * label/value table and an optional HTML comment for each job. Headings and cells come from the
 * static builders, and labels come through the two localization wrappers. Page numbers are stamped
 * only after all content is laid out, so the document must keep its pages unflushed until Close.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Abp.Localization;
using Abp.Timing;
using iText.Html2pdf;
using iText.IO.Image;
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
using Peltafen.Compliance.Pdf;

namespace Peltafen.Compliance.Workflows
{
    /// <summary>
    /// Holds only the localization manager, logo path and font, so one instance can export several
    /// files; each ExportToPdf call builds its own stream, document and page handler.
    /// </summary>
    internal class WorkflowExporterService
    {
        private readonly ILocalizationManager _localizationManager;
        private readonly string _logoPath;
        /// <summary>
        /// Applied only to the elements converted from job comment HTML, so that comment text
        /// matches the 9-point look of the table cells.
        /// </summary>
        private readonly PdfFont _font;

        /// <summary>
        /// Rejects a null manager and a null or empty logo path up front; the path itself is not
        /// opened until the first page of an export starts.
        /// </summary>
        public WorkflowExporterService(ILocalizationManager localizationManager, string logoPath)
        {
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));

            if (string.IsNullOrEmpty(logoPath))
            {
                throw new ArgumentException($"{nameof(logoPath)} is null or empty.");
            }

            _logoPath = logoPath;
            _font = PdfFontFactory.CreateFont("Helvetica");
        }

        /// <summary>
        /// Looks up text in the "Workflows" localization source; LGlobals does the same against
        /// "Globals" for shared labels and the date format string.
        /// </summary>
        private string L(string name)
        {
            return _localizationManager.GetString("Workflows", name);
        }

        private string LGlobals(string name)
        {
            return _localizationManager.GetString("Globals", name);
        }

        /// <summary>
        /// Value cell with 9-point text and 4-point vertical padding. It has no border except a
        /// thin light-gray top rule, so consecutive rows read as ruled lines.
        /// </summary>
        private static Cell DataCell(string text) => new Cell()
            .SetFontSize(9)
            .SetPaddings(4, 0, 4, 0)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
            .Add(new Paragraph().Add(text));

        /// <summary>
        /// Same layout as DataCell but bold and with a trailing colon, so a label "Created on"
        /// prints as "Created on:".
        /// </summary>
        private static Cell LabelCell(string text) => new Cell()
            .SetBold()
            .SetFontSize(9)
            .SetPaddings(4, 0, 4, 0)
            .SetBorder(Border.NO_BORDER)
            .SetBorderTop(new SolidBorder(ColorConstants.LIGHT_GRAY, 0.5f))
            .Add(new Paragraph().Add(text + ":"));

        /// <summary>
        /// Appends one section per job in array order; an empty array adds nothing, while a null
        /// array throws as soon as it is enumerated.
        /// </summary>
        private void AddJobs(Document doc, JobDto[] jobs)
        {
            Table table;

            foreach (var item in jobs)
            {
                // Only one cell goes into this two-column table, so the job's creation date with
                // its dotted underline fills the left half. The 25-point margins above and below
                // separate one job from the next.
                table = new Table(UnitValue.CreatePercentArray(new float[] { 50, 50 }))
                        .SetBorder(Border.NO_BORDER)
                        .SetMargins(25, 0, 25, 0)
                        .UseAllAvailableWidth();

                table.AddCell(new Cell()
                    .SetBorder(Border.NO_BORDER)
                    .SetBorderBottom(new DottedBorder(1))
                    .Add(new Paragraph().SetFontSize(14).Add(item.CreatedOnUtc.ToString(LGlobals("Fmt.DateTime")) + " (UTC)")));

                doc.Add(table);

                // The 25/75 split keeps labels in a narrow column. Cells fill row by row, so each
                // LabelCell must be followed by its DataCell or every later pair shifts.
                table = new Table(UnitValue.CreatePercentArray(new float[] { 25, 75 }))
                        .SetBorder(Border.NO_BORDER)
                        .UseAllAvailableWidth();

                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Job.OrganizationUnit")));
                table.AddCell(DataCell(item.AssignedOU.DisplayName));
                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Job.CreatedOn")));
                table.AddCell(DataCell(item.CreatedOnUtc.ToString(LGlobals("Fmt.DateTime"))));
                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Job.ExpirationDate")));
                table.AddCell(DataCell(item.ExpirationDate.HasValue ? item.ExpirationDate.Value.ToString(LGlobals("Fmt.DateTime")) : L("WorkflowFileModal.Cert.Job.NotExpires")));
                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Job.AssignedUser")));
                table.AddCell(DataCell(item.AssignedUser != null ? item.AssignedUser.Name + " " + item.AssignedUser.Surname : L("WorkflowFileModal.Cert.Job.NotAssigned")));
                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Job.AssigneeUser")));
                table.AddCell(DataCell(item.AssigneeUser != null ? item.AssigneeUser.Name + " " + item.AssigneeUser.Surname : L("WorkflowFileModal.Cert.Job.NotAssigned")));
                table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Treatment")));
                // An untreated job shows "in progress", or "postponed" when its state is Posponed.
                // A treated job shows the treater's name and treatment time, and TreatedOnUtc is
                // read as having a value in that case.
                if (item.TreatedByUser == null && item.State != JobState.Posponed)
                {
                    table.AddCell(DataCell(L("WorkflowFileModal.Cert.InProgress")));
                }
                else if (item.TreatedByUser == null && item.State == JobState.Posponed)
                {
                    table.AddCell(DataCell(L("WorkflowFileModal.Cert.Job.Posponed")));
                }
                else if (item.TreatedByUser != null)
                {
                    table.AddCell(DataCell($"{item.TreatedByUser.Name} {item.TreatedByUser.Surname} - {item.TreatedOnUtc!.Value.ToString(LGlobals("Fmt.DateTime"))} (UTC)"));
                }
                else if (item.Returned == true)
                {
                    table.AddCell(DataCell(L("WorkflowFileModal.Cert.InProgress")));
                }
                else if (item.PosponedTo != null)
                {
                    table.AddCell(DataCell(L("WorkflowFileModal.Cert.Job.PosponedTo") + item.PosponedTo.Value.ToString(LGlobals("Fmt.DateTime"))));
                }
                else
                {
                    table.AddCell(DataCell("-"));
                }

                doc.Add(table);

                // The comment is HTML. Each converted element gets the shared font, a 9-point
                // size, no top margin and a 10-point bottom margin before it is added.
                if (item.Comment.IsPresent() == true)
                {
                    doc.Add(Header2(L("WorkflowFileModal.Cert.Job.Comment")));

                    var commentElements = PdfHtml.ConvertToElements(item.Comment);
                    foreach (var element in commentElements)
                    {
                        element.SetProperty(Property.FONT, _font);
                        element.SetProperty(Property.FONT_SIZE, UnitValue.CreatePointValue(9));
                        element.SetProperty(Property.MARGIN_TOP, UnitValue.CreatePointValue(0));
                        element.SetProperty(Property.MARGIN_BOTTOM, UnitValue.CreatePointValue(10));
                        // Document.Add takes block elements, images and area breaks; other
                        // element kinds are skipped.
                        PdfHtml.AddTo(doc, element);
                    }
                }
            }
        }

        /// <summary>
        /// Throws on a null dto; dto.Instance, its CreatedByUser and dto.Jobs are used without null
        /// checks.
        /// </summary>
        public byte[] ExportToPdf(WorkflowFileDto dto)
        {
            if (dto is null)
            {
                throw new ArgumentNullException(nameof(dto));
            }

            using MemoryStream ms = new MemoryStream();

            // Open Document
            var eventHandler = new WorkflowExporterPdfEventHandler(_logoPath);
            // Keeping the stream open past doc.Close lets Position be set on it afterwards, which
            // a closed MemoryStream would reject.
            var pdfWriter = new PdfWriter(ms);
            pdfWriter.SetCloseStream(false);
            var pdfDoc = new PdfDocument(pdfWriter);
            // The handler fires as each page begins, so the logo lands on every page, including
            // pages opened when tables overflow.
            pdfDoc.AddEventHandler(PdfDocumentEvent.START_PAGE, eventHandler);

            // Add meta-information
            pdfDoc.GetCatalog().Put(PdfName.Creator, new PdfString(LGlobals("Lbl.Peltafen")));
            pdfDoc.GetCatalog().Put(PdfName.Subject, new PdfString(L("WorkflowsModule")));
            // The creation date comes from Clock.Now, so it follows the configured ABP clock,
            // unlike the event and job dates, which are printed as stored.
            pdfDoc.GetCatalog().Put(PdfName.CreationDate, new PdfDate(Clock.Now).GetPdfObject());

            // Passing false for immediate flush keeps finished pages in memory, so the footer loop
            // can still write on earlier pages before Close.
            var doc = new Document(pdfDoc, PageSize.A4, false);
            // Margins are top, right, bottom and left, in points. The 75 at the top leaves room
            // for the logo band, and the 50 at the bottom holds the page numbers.
            doc.SetMargins(75, 20, 50, 20);

            doc.Add(Header1(L("WorkflowFileModal.Cert.Title")));

            // Add Event Data
            doc.Add(Header2(L("WorkflowFileModal.Cert.Title.EventData")));

            var table = new Table(UnitValue.CreatePercentArray(new float[] { 25, 75 }))
                    .SetBorder(Border.NO_BORDER)
                    .UseAllAvailableWidth();

            table.AddCell(LabelCell(L("WorkflowFileModal.Cert.CreatedBy")));
            table.AddCell(DataCell(dto.Instance.CreatedByUser.Name + " " + dto.Instance.CreatedByUser.Surname));
            table.AddCell(LabelCell(L("WorkflowFileModal.Cert.CreatedOn")));
            table.AddCell(DataCell(dto.Instance.CreatedOnUtc.ToString(LGlobals("Fmt.DateTime"))));
            table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Expiration")));
            table.AddCell(DataCell(dto.Instance.EventExpirationDate == null ? L("WorkflowFileModal.Cert.NotExpires") : dto.Instance.EventExpirationDate.Value.ToString(LGlobals("Fmt.DateTime"))));
            table.AddCell(LabelCell(L("WorkflowFileModal.Cert.Treatment")));
            // A closed event shows who closed it and when. If ClosedByUser is null, the
            // null-conditional reads print empty names, leaving only the spaces before the dash.
            table.AddCell(DataCell(dto.Instance.ClosedOnUtc == null ? L("WorkflowFileModal.Cert.InProgress") : $"{dto.Instance.ClosedByUser?.Name} {dto.Instance.ClosedByUser?.Surname} - {dto.Instance.ClosedOnUtc.Value.ToString(LGlobals("Fmt.DateTime"))} (UTC)"));

            doc.Add(table);

            // Add Jobs
            doc.Add(Header1(L("WorkflowFileModal.Cert.Title.Workflow")));
            AddJobs(doc, dto.Jobs);

            // Add Footer (Éste tiene que ser el último paso antes del CLOSE)
            int numberOfPages = pdfDoc.GetNumberOfPages();
            for (int i = 1; i <= numberOfPages; i++)
            {
                Paragraph p = new Paragraph().SetFontSize(9).Add($"{LGlobals("Lbl.Page")}: {i}/{numberOfPages}");
                // The number is centered at half the page width, about 297.6 points on A4. It sits
                // 25 points above the bottom edge, inside the 50-point bottom margin.
                doc.ShowTextAligned(p, pdfDoc.GetPage(i).GetPageSize().GetWidth() / 2, 25, i, TextAlignment.CENTER, VerticalAlignment.MIDDLE, 0);
            }

            doc.Close();

            ms.Position = 0;
            return ms.ToArray();
        }

        /// <summary>
        /// Level-one heading: a single-cell, full-width table with bold white 12-point text on
        /// black, 10 points of space above and 5 below.
        /// </summary>
        private static Table Header1(string text)
        {
            Table tbl = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginTop(10)
                .SetMarginBottom(5)
                .UseAllAvailableWidth();

            tbl.AddCell(new Cell()
                .SetBold()
                .SetFontSize(12)
                .SetFontColor(ColorConstants.WHITE)
                .SetBackgroundColor(ColorConstants.BLACK)
                .SetPaddings(2, 4, 2, 4)
                .SetBorder(Border.NO_BORDER)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(new Paragraph().Add(text)));

            return tbl;
        }

        /// <summary>
        /// Level-two heading: bold 10-point text on light gray with a 1-point solid underline,
        /// spaced like Header1.
        /// </summary>
        private static Table Header2(string text)
        {
            Table tbl = new Table(1)
                .SetBorder(Border.NO_BORDER)
                .SetMarginTop(10)
                .SetMarginBottom(5)
                .UseAllAvailableWidth();

            tbl.AddCell(new Cell()
                .SetBold()
                .SetFontSize(10)
                .SetBorder(Border.NO_BORDER)
                .SetBorderBottom(new SolidBorder(1))
                .SetBackgroundColor(ColorConstants.LIGHT_GRAY)
                .SetPaddings(2, 4, 2, 4)
                .SetTextAlignment(TextAlignment.LEFT)
                .Add(
                    new Paragraph().Add(text)
                ));

            return tbl;
        }

        #region Private event handler class

        /// <summary>
        /// Draws the logo on each page, loading the image from the path again for every page.
        /// </summary>
        private class WorkflowExporterPdfEventHandler : IEventHandler
        {
            private readonly string _logoPath;

            public WorkflowExporterPdfEventHandler(string logoPath)
            {
                _logoPath = logoPath;
            }

            public void HandleEvent(Event currentEvent)
            {
                var docEvent = (PdfDocumentEvent)currentEvent;
                var doc = docEvent.GetDocument();
                var page = docEvent.GetPage();

                if (PdfDocumentEvent.START_PAGE.Equals(docEvent.GetEventType()))
                {
                    // NewContentStreamBefore places the logo in a stream ahead of the page's own
                    // content, so later text and tables draw over it.
                    PdfCanvas pdfCanvas = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), doc);
                    Image img = new Image(ImageDataFactory.Create(_logoPath));
                    // The box is the middle third of the page width, 75 points high, with its
                    // lower edge 100 points below the top. On A4 (595 x 842 points) that gives x ≈
                    // 198, y = 742 and a width of about 198.
                    Rectangle rectangle = new Rectangle(page.GetPageSize().GetWidth() / 3, page.GetPageSize().GetHeight() - 100, page.GetPageSize().GetWidth() / 3, 75);
                    new Canvas(pdfCanvas, rectangle).Add(img).Close();
                }
            }
        }

        #endregion
    }
}
