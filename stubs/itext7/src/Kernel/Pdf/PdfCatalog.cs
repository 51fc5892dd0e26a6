// Stand-in for the itext7 package (not served here): the document catalog; Put writes the entry into the PDF's catalog dictionary.
using System.Linq;
using PsString = PdfSharp.Pdf.PdfString;
using PsStringEncoding = PdfSharp.Pdf.PdfStringEncoding;

namespace iText.Kernel.Pdf
{
    public class PdfCatalog
    {
        private readonly PdfDocument _document;

        internal PdfCatalog(PdfDocument document)
        {
            _document = document;
        }

        public PdfCatalog Put(PdfName key, PdfString value)
        {
            string text = value.Value;
            string name = "/" + key.Value;
            if (text == null)
            {
                _document.Inner.Internals.Catalog.Elements.Remove(name);
                return this;
            }

            _document.Inner.Internals.Catalog.Elements[name] = text.All(c => c <= 126)
                ? new PsString(text)
                : new PsString(text, PsStringEncoding.Unicode);
            return this;
        }
    }
}
