// Stand-in for the itext7 package (not served here): the named colours the report builders use.
namespace iText.Kernel.Colors
{
    public static class ColorConstants
    {
        public static readonly Color BLACK = new DeviceRgb(0f, 0f, 0f);

        public static readonly Color GRAY = new DeviceRgb(128 / 255f, 128 / 255f, 128 / 255f);

        public static readonly Color LIGHT_GRAY = new DeviceRgb(192 / 255f, 192 / 255f, 192 / 255f);

        public static readonly Color WHITE = new DeviceRgb(1f, 1f, 1f);
    }
}
