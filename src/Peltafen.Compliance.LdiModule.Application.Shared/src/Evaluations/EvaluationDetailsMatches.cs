using Peltafen.Compliance.LdiModule.Search;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// Match statistics of an evaluation; evaluated matches are split by verdict, unevaluated ones
    /// come as editable matches.
    /// </summary>
    public class EvaluationDetailsMatches
    {
        public int MatchCount { get; set; }

        public int NegativeMatchCount { get; set; }

        public int PositiveMatchCount { get; set; }

        public int SystemPosibleMatchCount { get; set; }

        public int SystemPositiveMatchCount { get; set; }

        public int MaxScore { get; set; }

        public int MinScore { get; set; }

        public int AverageScore { get; set; }

        public EvaluationMatchDto[] NegativeMatches { get; set; }

        public EvaluationMatchDto[] PositiveMatches { get; set; }

        public OnLineEvaluationInputMatch[] NonEvaluatedMatches { get; set; }
    }
}
