// Stand-in for the itext7 package (not served here): a rectangle in PDF user space (origin bottom left, y up).
namespace iText.Kernel.Geom
{
    public class Rectangle
    {
        public Rectangle(float width, float height)
            : this(0f, 0f, width, height)
        {
        }

        public Rectangle(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        internal float X { get; }

        internal float Y { get; }

        internal float Width { get; }

        internal float Height { get; }

        public float GetWidth()
        {
            return Width;
        }

        public float GetHeight()
        {
            return Height;
        }
    }
}
