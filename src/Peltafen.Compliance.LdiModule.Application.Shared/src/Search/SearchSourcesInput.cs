namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// An on-line sources search; factors out of 1..100 fall back to the service defaults.
    /// </summary>
    public class SearchSourcesInput
    {
        public string SearchedName { get; set; }

        public string SearchedDocument { get; set; }

        public string SearchedIdTributaria { get; set; }

        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public bool RequireNameAndDocument { get; set; }
    }
}
