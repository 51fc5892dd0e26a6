namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Settings of the on-line search screen, with the evaluation to resume when one is given.
    /// </summary>
    public class SearchViewModel
    {
        public SearchConfigurationOption Configuration { get; set; }

        public LdiPremiumFeatures Features { get; set; }

        public bool IsServiceConfigured { get; set; }

        public long EvaluationId { get; set; }

        public string SearchedName { get; set; }

        public string SearchedDocument { get; set; }

        public string SearchedIdTributaria { get; set; }
    }
}
