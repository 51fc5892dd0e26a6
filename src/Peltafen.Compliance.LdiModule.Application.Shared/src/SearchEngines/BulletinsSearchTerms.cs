namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// A bulletins search: the query plus the page asked for.
    /// </summary>
    public class BulletinsSearchTerms
    {
        public BulletinsQuery Query { get; set; }

        public int Rows { get; set; }

        public int Start { get; set; }
    }
}
