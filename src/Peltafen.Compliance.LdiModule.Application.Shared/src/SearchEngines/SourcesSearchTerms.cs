namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// What a sources search looks for and in which sources.
    /// </summary>
    public class SourcesSearchTerms
    {
        public string Name { get; set; }

        public string Document { get; set; }

        public string IdTributaria { get; set; }

        public int FactorSimilitud { get; set; }

        public int FactorSimilitudInverso { get; set; }

        public bool RequireNameAndDocument { get; set; }

        public HostSourceDto[] Sources { get; set; }
    }
}
