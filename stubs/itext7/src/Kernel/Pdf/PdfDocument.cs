// Stand-in for the itext7 package (not served here): the PDF being written: pages, page events and the catalog, kept in a PDFsharp document
// that is saved to the writer's stream when the layout Document closes.
using System.Collections.Generic;
using iText.Kernel.Events;
using iText.Kernel.Geom;
using PsDocument = PdfSharp.Pdf.PdfDocument;
using PsPage = PdfSharp.Pdf.PdfPage;

namespace iText.Kernel.Pdf
{
    public class PdfDocument
    {
        private readonly Dictionary<string, List<IEventHandler>> _handlers = new Dictionary<string, List<IEventHandler>>();

        private readonly List<PdfPage> _pages = new List<PdfPage>();

        private readonly PdfWriter _writer;

        private PdfCatalog _catalog;

        private bool _closed;

        public PdfDocument(PdfWriter writer)
        {
            _writer = writer;
            Inner = new PsDocument();
            Inner.Options.CompressContentStreams = true;
        }

        internal PsDocument Inner { get; }

        public void AddEventHandler(string type, IEventHandler handler)
        {
            if (!_handlers.TryGetValue(type, out List<IEventHandler> list))
            {
                list = new List<IEventHandler>();
                _handlers[type] = list;
            }

            list.Add(handler);
        }

        public PdfCatalog GetCatalog()
        {
            return _catalog ??= new PdfCatalog(this);
        }

        public int GetNumberOfPages()
        {
            return _pages.Count;
        }

        /// <summary>
        /// Pages are numbered from 1.
        /// </summary>
        public PdfPage GetPage(int pageNum)
        {
            return _pages[pageNum - 1];
        }

        /// <summary>
        /// Adds a page at the end and raises the page start event for it before anything is laid
        /// out on it.
        /// </summary>
        internal PdfPage AddNewPage(Rectangle size)
        {
            PsPage inner = Inner.AddPage();
            inner.Width = size.GetWidth();
            inner.Height = size.GetHeight();
            PdfPage page = new PdfPage(inner, size);
            _pages.Add(page);
            Raise(PdfDocumentEvent.START_PAGE, page);
            return page;
        }

        /// <summary>
        /// Raises the page end event for every page in order, then saves the PDF to the writer's
        /// stream.
        /// </summary>
        internal void Close()
        {
            if (_closed)
            {
                return;
            }

            _closed = true;
            if (_pages.Count == 0)
            {
                AddNewPage(PageSize.A4);
            }

            foreach (PdfPage page in _pages)
            {
                Raise(PdfDocumentEvent.END_PAGE, page);
            }

            foreach (PdfPage page in _pages)
            {
                page.ReleaseGraphics();
            }

            Inner.Save(_writer.OutputStream, _writer.CloseStream);
        }

        private void Raise(string type, PdfPage page)
        {
            if (!_handlers.TryGetValue(type, out List<IEventHandler> list))
            {
                return;
            }

            foreach (IEventHandler handler in list.ToArray())
            {
                handler.HandleEvent(new PdfDocumentEvent(type, this, page));
                page.ReleaseGraphics();
            }
        }
    }
}
