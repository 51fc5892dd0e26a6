/*
 * A concept built from decimal ranges, each with a Minimum, a Maximum and a RiskLevel; Items is
 * created on first read, and the other types are Collection<T> wrappers.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class RangeConcept : Concept
    {
        private RangeConceptItemCollection _items;

        public RangeConceptItemCollection Items { get => _items ?? (_items = new RangeConceptItemCollection()); set => _items = value; }
    }

    public class RangeConceptCollection : Collection<RangeConcept>
    {
    }

    public class RangeConceptItem
    {
        public decimal Minimum { get; set; }
        public decimal Maximum { get; set; }
        public int RiskLevel { get; set; }
    }

    public class RangeConceptItemCollection : Collection<RangeConceptItem>
    {
    }
}
