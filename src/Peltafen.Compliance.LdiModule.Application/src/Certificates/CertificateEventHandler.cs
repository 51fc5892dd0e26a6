/*
 * Draws the certificate's page decoration with iText. When a page starts, the logo from the build
 * model's path goes into the top middle third of the page. When a page ends, a one-cell footer
 * with a top rule says where the information came from. The footer wording depends on whether the
 * evaluation includes the client's own sources, and its text is looked up in the "Ldi"
 * localization source. Any other event type falls through both branches and draws nothing.
 */
using System;
using Abp.Localization;
using iText.IO.Image;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;

using Image = iText.Layout.Element.Image;

namespace Peltafen.Compliance.LdiModule.Certificates
{
    public class CertificateEventHandler : IEventHandler
    {
        readonly ILocalizationManager _localizationManager;
        readonly CertificateBuildModel _buildModel;

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="localizationManager"></param>
        /// <param name="buildModel"></param>
        public CertificateEventHandler(ILocalizationManager localizationManager, CertificateBuildModel buildModel)
        {
            _localizationManager = localizationManager ?? throw new ArgumentNullException(nameof(localizationManager));
            _buildModel = buildModel ?? throw new ArgumentNullException(nameof(buildModel));
        }

        /// <summary>
        /// Looks up name in the "Ldi" localization source through the injected manager.
        /// </summary>
        string L(string name)
        {
            return _localizationManager.GetString("Ldi", name);
        }

        public void HandleEvent(Event currentEvent)
        {
            SolidBorder solidBorder = new SolidBorder(1f);

            PdfDocumentEvent docEvent = (PdfDocumentEvent)currentEvent;
            PdfDocument pdfDoc = docEvent.GetDocument();
            PdfPage page = docEvent.GetPage();

            if (PdfDocumentEvent.START_PAGE.Equals(docEvent.GetEventType()))
            {
                // NewContentStreamBefore puts the logo in a stream ahead of the page's own
                // content, so body content drawn later sits on top of it.
                PdfCanvas pdfCanvas = new PdfCanvas(page.NewContentStreamBefore(),
                    page.GetResources(), pdfDoc);

                // The image is loaded from LogoPath again at the start of every page.
                Image logoImage = new Image(ImageDataFactory.Create(_buildModel.LogoPath));

                // The box is a third of the page wide, starts a third of the way in, and is 75
                // high, with its bottom 100 points below the top edge. On a 595 x 842 page that
                // gives x 198.3, y 742 and width 198.3, reaching up to 817.
                Rectangle rect = new Rectangle(page.GetPageSize().GetWidth() / 3f, page.GetPageSize().GetHeight() - 100f, page.GetPageSize().GetWidth() / 3f, 75f);
                new Canvas(pdfCanvas, rect)
                    .Add(logoImage)
                    .Close();
            }
            else if (PdfDocumentEvent.END_PAGE.Equals(docEvent.GetEventType()))
            {
                // The wording credits the client as well only when the evaluation includes its own
                // sources.
                string infoText = _buildModel.Evaluation.IncludesOwnSources ? 
                        L("Ldi.Certificate.InfoProvidedByPeltafenAndClient") : 
                        L("Ldi.Certificate.InfoProvidedByPeltafen");

                Table footerTable = new Table(1)
                    .SetBorder(Border.NO_BORDER)
                    .UseAllAvailableWidth();

                footerTable.AddCell(new Cell()
                        .SetFontSize(9)
                        .SetBorder(Border.NO_BORDER)
                        .SetBorderTop(solidBorder)
                        .SetTextAlignment(TextAlignment.LEFT)
                        .Add(new Paragraph()
                            .Add(infoText)));

                // The footer box runs the page width less 20 points on each side and sits 10
                // points above the bottom edge, 25 high. On a 595-wide page it is 555 wide.
                new Canvas(new PdfCanvas(page.NewContentStreamBefore(),
                    page.GetResources(), pdfDoc), new Rectangle(20, 10, page.GetPageSize().GetWidth()-40f, 25))
                            .Add(footerTable)
                            .Close();
            }
        }

    }
}
