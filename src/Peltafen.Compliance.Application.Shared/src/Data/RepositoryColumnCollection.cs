using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a collection of repository columns.
    /// </summary>
    public sealed class RepositoryColumnCollection : Collection<RepositoryColumn>
    {
    }
}
