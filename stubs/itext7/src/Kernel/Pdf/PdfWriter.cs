// Stand-in for the itext7 package (not served here): the output stream a PdfDocument is written to when it closes.
using System.IO;

namespace iText.Kernel.Pdf
{
    public class PdfWriter
    {
        public PdfWriter(Stream stream)
        {
            OutputStream = stream;
            CloseStream = true;
        }

        internal Stream OutputStream { get; }

        internal bool CloseStream { get; private set; }

        public PdfWriter SetCloseStream(bool closeStream)
        {
            CloseStream = closeStream;
            return this;
        }
    }
}
