// Stand-in for the itext7 package (not served here): the bytes of an image file, read by PDFsharp (PNG, JPEG, BMP).
using System.IO;
using PdfSharp.Drawing;

namespace iText.IO.Image
{
    public class ImageData
    {
        private readonly byte[] _bytes;

        private XImage _image;

        internal ImageData(byte[] bytes)
        {
            _bytes = bytes;
        }

        internal XImage XImage => _image ??= XImage.FromStream(new MemoryStream(_bytes, false));

        internal float Width => XImage.PixelWidth;

        internal float Height => XImage.PixelHeight;
    }
}
