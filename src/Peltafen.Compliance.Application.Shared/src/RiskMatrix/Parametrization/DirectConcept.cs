using System.Collections.ObjectModel;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// A concept whose risk level is read directly from its data set column.
    /// </summary>
    public class DirectConcept : Concept
    {
    }

    public class DirectConceptCollection : Collection<DirectConcept>
    {
    }
}
