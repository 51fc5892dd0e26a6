using Peltafen.Compliance.LdiModule.SearchEngines;

namespace Peltafen.Compliance.LdiModule.Search
{
    /// <summary>
    /// One page of bulletins found for the given terms.
    /// </summary>
    public class SearchBulletinsOutput
    {
        public BulletinsSearchTerms Terms { get; set; }

        public int Count { get; set; }

        public int Start { get; set; }

        public int Matches { get; set; }

        public OnLineEvaluationInputBulletin[] Bulletins { get; set; }
    }
}
