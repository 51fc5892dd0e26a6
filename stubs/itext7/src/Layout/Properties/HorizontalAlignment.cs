// Stand-in for the itext7 package (not served here): the horizontal placement of a block narrower than its area.
namespace iText.Layout.Properties
{
    public enum HorizontalAlignment
    {
        CENTER
    }
}
