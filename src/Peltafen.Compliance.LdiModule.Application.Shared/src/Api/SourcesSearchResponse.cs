/*
 * Result of a source search. It has the same summary fields as EvaluationResponse but no
 * evaluation id or negative mark.
 */
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Api
{
    public class SourcesSearchResponse : ISourcesSearchResult
    {
        /// <summary>
        /// Defaults describe a completed empty search: counts and scores are 0, SystemResult is
        /// SearchCompleted, and Hits is an empty array, so it is not null at start.
        /// </summary>
        public SourcesSearchResponse()
        {
            IncludesOwnSources = false;
            HasDocumentHits = false;
            MatchCount = 0;
            MaxScore = 0;
            MinScore = 0;
            SystemResult = MatchResult.SearchCompleted;
            Hits = System.Array.Empty<Hit>();
        }

        public MatchResult SystemResult { get; set; }

        public int MatchCount { get; set; }

        public int MaxScore { get; set; }

        public int MinScore { get; set; }

        public bool HasDocumentHits { get; set; }

        public bool IncludesOwnSources { get; set; }

        public Hit[] Hits { get; set; }
    }
}
