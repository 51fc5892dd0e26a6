// Stand-in for the itext7 package (not served here): a fill or stroke colour.
using PdfSharp.Drawing;

namespace iText.Kernel.Colors
{
    public class Color
    {
        private readonly XColor _color;

        internal Color(float red, float green, float blue)
        {
            _color = XColor.FromArgb((int)System.Math.Round(red * 255f), (int)System.Math.Round(green * 255f),
                (int)System.Math.Round(blue * 255f));
        }

        internal XColor ToXColor()
        {
            return _color;
        }
    }
}
