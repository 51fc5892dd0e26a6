using System;

namespace Peltafen.Compliance.LdiModule.Evaluations
{
    /// <summary>
    /// The evaluations screen as shown, to print: its filters and the rows listed.
    /// </summary>
    public class LdiEvaluationInput
    {
        public string SearchedName { get; set; }

        public DateTime SearchedFrom { get; set; }

        public DateTime SearchedTo { get; set; }

        public string SearchedSystemResult { get; set; }

        public LdiEvaluationInputMatch[] Matches { get; set; }
    }
}
