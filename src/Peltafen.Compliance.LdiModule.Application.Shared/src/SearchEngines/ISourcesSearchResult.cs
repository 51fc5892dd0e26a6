namespace Peltafen.Compliance.LdiModule.SearchEngines
{
    /// <summary>
    /// Common shape of a sources search result, filled by the search engines and merged across
    /// indexes.
    /// </summary>
    public interface ISourcesSearchResult
    {
        MatchResult SystemResult { get; set; }

        int MatchCount { get; set; }

        int MaxScore { get; set; }

        int MinScore { get; set; }

        bool HasDocumentHits { get; set; }

        bool IncludesOwnSources { get; set; }

        Hit[] Hits { get; set; }
    }
}
