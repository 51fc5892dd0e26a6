// Stand-in for the itext7 package (not served here): the layout property keys. The public keys carry the numbers the report builders also
// use directly (20 font, 24 font size, 43..46 margins bottom, left, right, top); the internal ones
// are this stand-in's own.
namespace iText.Layout.Properties
{
    public static class Property
    {
        public const int FONT = 20;

        public const int FONT_SIZE = 24;

        public const int MARGIN_BOTTOM = 43;

        public const int MARGIN_LEFT = 44;

        public const int MARGIN_RIGHT = 45;

        public const int MARGIN_TOP = 46;

        internal const int BOLD = 10001;

        internal const int ITALIC = 10002;

        internal const int FONT_COLOR = 10003;

        internal const int TEXT_ALIGNMENT = 10004;

        internal const int BACKGROUND = 10006;

        internal const int BORDER_TOP = 10010;

        internal const int BORDER_RIGHT = 10011;

        internal const int BORDER_BOTTOM = 10012;

        internal const int BORDER_LEFT = 10013;

        internal const int BORDER_TOP_LEFT_RADIUS = 10020;

        internal const int BORDER_TOP_RIGHT_RADIUS = 10021;

        internal const int BORDER_BOTTOM_RIGHT_RADIUS = 10022;

        internal const int BORDER_BOTTOM_LEFT_RADIUS = 10023;

        internal const int PADDING_TOP = 10030;

        internal const int PADDING_RIGHT = 10031;

        internal const int PADDING_BOTTOM = 10032;

        internal const int PADDING_LEFT = 10033;
    }
}
