// Stand-in for the itext7 package (not served here): a border side; NO_BORDER (null) switches a side off.
using iText.Kernel.Colors;
using PdfSharp.Drawing;

namespace iText.Layout.Borders
{
    public abstract class Border
    {
        public static readonly Border NO_BORDER = null;

        internal Border(Color color, float width)
        {
            BorderColor = color ?? ColorConstants.BLACK;
            Width = width;
        }

        internal Color BorderColor { get; }

        internal float Width { get; }

        internal virtual XPen CreatePen()
        {
            return new XPen(BorderColor.ToXColor(), Width);
        }
    }
}
