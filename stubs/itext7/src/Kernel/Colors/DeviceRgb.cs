// Stand-in for the itext7 package (not served here): an RGB colour from 0..1 components or a System.Drawing colour.
namespace iText.Kernel.Colors
{
    public class DeviceRgb : Color
    {
        public DeviceRgb(float r, float g, float b)
            : base(r, g, b)
        {
        }

        public DeviceRgb(System.Drawing.Color color)
            : base(color.R / 255f, color.G / 255f, color.B / 255f)
        {
        }
    }
}
