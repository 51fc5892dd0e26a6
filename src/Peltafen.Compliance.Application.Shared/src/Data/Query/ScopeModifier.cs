namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents the T-SQL scope query modifier.
    /// </summary>
    public class ScopeModifier : Modifier
    {
        /// <summary>
        /// Defaults to Distinct.
        /// </summary>
        public ScopeModifier(ScopeType scope = ScopeType.Distinct)
        {
            Scope = scope;
        }

        /// <summary>
        /// Gets or sets the scope.
        /// </summary>
        public ScopeType Scope { get; set; }
    }
}
