using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// Result of an on-line sources search, with the terms it was run with.
    /// </summary>
    public class SearchSourcesOutput : ISourcesSearchResult
    {
        public SourcesSearchTerms Terms { get; set; }

        public MatchResult SystemResult { get; set; }

        public int MatchCount { get; set; }

        public int MaxScore { get; set; }

        public int MinScore { get; set; }

        public bool HasDocumentHits { get; set; }

        public bool IncludesOwnSources { get; set; }

        public Hit[] Hits { get; set; }
    }
}
