using System;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// One row of the evaluations screen to print, with user names already resolved.
    /// </summary>
    public class LdiEvaluationInputMatch
    {
        public DateTime CreatedOnUtc { get; set; }

        public string SearchedName { get; set; }

        public string SearchedDocument { get; set; }

        public string SearchedIdTributaria { get; set; }

        public MatchResult SystemResult { get; set; }

        public string EvaluatedByUser { get; set; }

        public DateTime EvaluatedOnUtc { get; set; }

        public EvaluationResultType EvaluationResult { get; set; }

        public string CreatedByUser { get; set; }
    }
}
