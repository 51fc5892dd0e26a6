/*
 * Names the two plain-text layouts. FormatString, Delimited and Separators are aliases of them.
 */
namespace Peltafen.Compliance.Data.Capture
{
    public enum PlainTextFormat
    { 
        FixedLength,
        WithSeparators,
        FormatString = FixedLength,
        Delimited = WithSeparators,
        Separators = WithSeparators
    }
}
