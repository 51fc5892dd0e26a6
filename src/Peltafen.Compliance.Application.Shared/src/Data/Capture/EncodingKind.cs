/*
 * Names the text encodings. ANSI and UTF8 are aliases that share the values of Ansi and Utf8.
 */
namespace Peltafen.Compliance.Data.Capture
{
    public enum EncodingKind
    {
        Ansi,
        Unicode,
        Utf8,
        ANSI = Ansi,
        UTF8 = Utf8
    }
}
