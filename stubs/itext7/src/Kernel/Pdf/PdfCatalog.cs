// Stand-in for the itext7 package (not served here): the document catalog; Put writes the entry into the PDF's catalog dictionary.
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

        public PdfCatalog Put(PdfName key, PdfObject value)
        {
            string text = value is PdfString s ? s.Value : (value as PdfName)?.Value;
            string name = "/" + key.Value;
            if (text == null)
            {
                _document.Inner.Internals.Catalog.Elements.Remove(name);
                return this;
            }

            bool ascii = true;
            foreach (char c in text)
            {
                if (c > 126)
                {
                    ascii = false;
                    break;
                }
            }

            _document.Inner.Internals.Catalog.Elements[name] = ascii
                ? new PsString(text)
                : new PsString(text, PsStringEncoding.Unicode);
            return this;
        }
    }
}
