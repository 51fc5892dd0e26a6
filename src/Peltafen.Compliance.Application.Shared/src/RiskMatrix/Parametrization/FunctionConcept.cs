/*
 * Models concepts whose value comes from a named function, with string-valued parameters, Igr map
 * options that assign a risk level to each option name, and range items. Each of the three
 * collections is created on first read, so these getters never return null. The remaining classes
 * are plain Collection<T> wrappers and the item types they hold.
 */
using System.Collections.ObjectModel;

namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    public class FunctionConcept : Concept
    {
        private FunctionConceptParameterCollection _parameters;
        private FunctionConceptIgrMapOptionCollection _igrMapOptions;
        private RangeConceptItemCollection _rangeItems;

        public string FunctionName { get; set; }
        /// <summary>
        /// A null assignment is allowed here, and the next read replaces it with a new empty
        /// collection.
        /// </summary>
        public FunctionConceptParameterCollection Parameters { get => _parameters ?? (_parameters = new FunctionConceptParameterCollection()); set => _parameters = value; }
        public FunctionConceptIgrMapOptionCollection IgrMapOptions { get => _igrMapOptions ?? (_igrMapOptions = new FunctionConceptIgrMapOptionCollection()); set => _igrMapOptions = value; }
        public RangeConceptItemCollection RangeItems { get => _rangeItems ?? (_rangeItems = new RangeConceptItemCollection()); set => _rangeItems = value; }
    }

    public class FunctionConceptCollection : Collection<FunctionConcept>
    {
    }

    public class FunctionConceptIgrMapOption
    {
        public string Name { get; set; }
        public int RiskLevel { get; set; }
    }

    public class FunctionConceptIgrMapOptionCollection : Collection<FunctionConceptIgrMapOption>
    {
    }

    public class FunctionConceptParameter
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public class FunctionConceptParameterCollection : Collection<FunctionConceptParameter>
    {
    }
}
