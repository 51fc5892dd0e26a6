// Stand-in for the itext7 package (not served here): the rounding of one corner of a block's background.
namespace iText.Layout.Properties
{
    public class BorderRadius
    {
        public BorderRadius(float radius)
        {
            Radius = radius;
        }

        internal float Radius { get; }
    }
}
