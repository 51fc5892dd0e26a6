// Stand-in for the itext7 package (not served here): text widths from PDFsharp's measuring context (one, shared under a lock).
using System.Collections.Concurrent;
using PdfSharp.Drawing;

namespace iText.Layout.Renderer
{
    internal static class TextMeasurer
    {
        private static readonly object Sync = new object();

        private static readonly ConcurrentDictionary<XFont, float> SpaceWidths = new ConcurrentDictionary<XFont, float>();

        private static XGraphics _graphics;

        internal static float Width(string text, XFont font)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0f;
            }

            lock (Sync)
            {
                _graphics ??= XGraphics.CreateMeasureContext(new XSize(100000, 100000), XGraphicsUnit.Point, XPageDirection.Downwards, null);
                return (float)_graphics.MeasureString(text, font).Width;
            }
        }

        internal static float SpaceWidth(XFont font)
        {
            return SpaceWidths.GetOrAdd(font, f => Width("x x", f) - Width("xx", f));
        }
    }
}
