/*
 * Answer to an evaluation call: the search summary required by ISourcesSearchResult, plus the
 * stored evaluation's id and its negative mark.
 */
using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Api
{
    public class EvaluationResponse : ISourcesSearchResult
    {
        /// <summary>
        /// Starts as a completed search with nothing found: counts and scores are zero,
        /// SystemResult is SearchCompleted (2), and Hits is an empty array rather than null.
        /// </summary>
        public EvaluationResponse()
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

        public long EvaluationId { get; set; }

        public int MatchCount { get; set; }

        public int MaxScore { get; set; }

        public int MinScore { get; set; }

        public bool HasDocumentHits { get; set; }

        public bool IncludesOwnSources { get; set; }

        public bool IsMarkedNegative { get; set; }
        
        public Hit[] Hits { get; set; }
    }
}
