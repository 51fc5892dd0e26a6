namespace Peltafen.Compliance.Data.Capture
{
    /// <summary>
    /// Where an import configuration's data comes from: a plain text file loaded by hand, or a
    /// complete capture run on schedule. PlainTextFile and Manual are the names other callers
    /// use for PlainText.
    /// </summary>
    public enum OriginKind
    {
        PlainText = 0,
        PlainTextFile = PlainText,
        Manual = PlainText,
        Complete = 1
    }
}
