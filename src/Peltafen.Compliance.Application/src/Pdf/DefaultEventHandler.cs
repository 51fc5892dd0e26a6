/*
 * Draws a logo into the top band of each page as the page is started, reading the image from the
 * path checked at construction; other event types do nothing.
 */
using System;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Element;

namespace Peltafen.Compliance.Pdf;

public class DefaultEventHandler : IEventHandler
{
    private readonly string _logoPath;

    public DefaultEventHandler(string logoPath)
    {
        if (string.IsNullOrWhiteSpace(logoPath))
        {
            throw new ArgumentException("'logoPath' cannot be null or whitespace.", "logoPath");
        }

        _logoPath = logoPath;
    }

    public virtual void HandleEvent(Event @event)
    {
        // Any event object that is not a page document event throws InvalidCastException here.
        PdfDocumentEvent pdfDocumentEvent = (PdfDocumentEvent)@event;
        PdfDocument document = pdfDocumentEvent.GetDocument();
        PdfPage page = pdfDocumentEvent.GetPage();
        if ("StartPdfPage".Equals(@event.GetEventType()))
        {
            // The logo goes into a stream placed before the page's existing content, so content
            // drawn later renders on top of it.
            PdfCanvas pdfCanvas = new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), document);
            Image image = new Image(iText.IO.Image.ImageDataFactory.Create(_logoPath));
            // On A4 (595 by 842 points) the box is the middle third: it starts about 198 points
            // in, is about 198 wide and 75 high, with its bottom at 742.
            float num = page.GetPageSize().GetWidth() / 3f;
            Rectangle rectangle = new Rectangle(num, page.GetPageSize().GetHeight() - 100f, num, 75f);
            new Canvas(pdfCanvas, rectangle).Add(image).Close();
        }
    }
}
