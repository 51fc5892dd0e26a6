namespace Peltafen.Compliance.Data.Rules
{
    /// <summary>
    /// Groups a run of predicates by their Index values from Start to End.
    /// </summary>
    public class RulePredicateGroup
    {
        /// <summary>
        /// Gets or sets the start index.
        /// </summary>
        public int Start { get; set; }

        /// <summary>
        /// Gets or sets the end index.
        /// </summary>
        public int End { get; set; }
    }
}
