// Stand-in for the itext7 package (not served here): a solid border line.
using iText.Kernel.Colors;

namespace iText.Layout.Borders
{
    public class SolidBorder : Border
    {
        public SolidBorder(float width)
            : base(ColorConstants.BLACK, width)
        {
        }

        public SolidBorder(Color color, float width)
            : base(color, width)
        {
        }
    }
}
