using System.Collections.ObjectModel;

namespace Peltafen.Compliance.Data
{
    /// <summary>
    /// Represents a collection of repository column options.
    /// </summary>
    public class RepositoryColumnOptionCollection : Collection<RepositoryColumnOption>
    {
    }
}
