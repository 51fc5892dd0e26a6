namespace Peltafen.Compliance.Data.Query
{
    /// <summary>
    /// Represents the base for a T-SQL query modifiers.
    /// </summary>
    public abstract class Modifier
    {
        /// <summary>
        /// Base for query modifiers; the subclasses carry the data.
        /// </summary>
        protected Modifier()
        {
        }
    }
}
