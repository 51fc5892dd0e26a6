// Stand-in for the itext7 package (not served here): the page start and page end events with their document and page. Page start is raised
// when a page is added, before content is laid out on it; page end for every page when the
// document closes.
using iText.Kernel.Pdf;

namespace iText.Kernel.Events
{
    public class PdfDocumentEvent : Event
    {
        public const string START_PAGE = "StartPdfPage";

        public const string END_PAGE = "EndPdfPage";

        private readonly PdfDocument _document;

        private readonly PdfPage _page;

        internal PdfDocumentEvent(string type, PdfDocument document, PdfPage page)
            : base(type)
        {
            _document = document;
            _page = page;
        }

        public PdfDocument GetDocument()
        {
            return _document;
        }

        public PdfPage GetPage()
        {
            return _page;
        }
    }
}
