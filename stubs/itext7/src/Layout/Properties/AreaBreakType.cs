// Stand-in for the itext7 package (not served here): where an AreaBreak continues the layout.
namespace iText.Layout.Properties
{
    public enum AreaBreakType
    {
        NEXT_PAGE
    }
}
