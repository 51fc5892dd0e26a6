// Stand-in for the itext7 package (not served here): a dotted border line.
using iText.Kernel.Colors;
using PdfSharp.Drawing;

namespace iText.Layout.Borders
{
    public class DottedBorder : Border
    {
        public DottedBorder(float width)
            : base(ColorConstants.BLACK, width)
        {
        }

        internal override XPen CreatePen()
        {
            XPen pen = base.CreatePen();
            pen.DashStyle = XDashStyle.Dot;
            return pen;
        }
    }
}
