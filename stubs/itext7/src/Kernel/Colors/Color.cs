// Stand-in for the itext7 package (not served here): a fill or stroke colour.
using PdfSharp.Drawing;

namespace iText.Kernel.Colors
{
    public class Color
    {
        internal Color(float red, float green, float blue)
        {
            Red = Clamp(red);
            Green = Clamp(green);
            Blue = Clamp(blue);
        }

        internal float Red { get; }

        internal float Green { get; }

        internal float Blue { get; }

        internal XColor ToXColor()
        {
            return XColor.FromArgb((int)System.Math.Round(Red * 255f), (int)System.Math.Round(Green * 255f),
                (int)System.Math.Round(Blue * 255f));
        }

        private static float Clamp(float value)
        {
            return value < 0f ? 0f : (value > 1f ? 1f : value);
        }
    }
}
