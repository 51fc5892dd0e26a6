// Stand-in for the itext7 package (not served here): a page size in points.
namespace iText.Kernel.Geom
{
    public class PageSize : Rectangle
    {
        public static readonly PageSize A4 = new PageSize(595f, 842f);

        internal PageSize(float width, float height)
            : base(width, height)
        {
        }
    }
}
