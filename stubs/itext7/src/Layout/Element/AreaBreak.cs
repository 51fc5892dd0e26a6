// Stand-in for the itext7 package (not served here): a break that continues the layout on a new page.
using iText.Layout.Properties;

namespace iText.Layout.Element
{
    public class AreaBreak
    {
        public AreaBreak(AreaBreakType areaBreakType)
        {
        }
    }
}
