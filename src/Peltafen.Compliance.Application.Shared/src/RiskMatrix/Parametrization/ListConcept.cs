/*
 * A concept whose items map a string Value to a RiskLevel; Items is created on first read, so it
 * is never null, and the other classes are Collection<T> wrappers.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class ListConcept : Concept
    {
        private ListConceptItemCollection _items;

        public ListConceptItemCollection Items { get => _items ?? (_items = new ListConceptItemCollection()); set => _items = value; }
    }

    public class ListConceptCollection : Collection<ListConcept>
    {
    }

    public class ListConceptItem
    {
        public string Value { get; set; }
        public int RiskLevel { get; set; }
    }

    public class ListConceptItemCollection : Collection<ListConceptItem>
    {
    }
}
