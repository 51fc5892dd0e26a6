namespace Peltafen.Compliance.RiskMatrix.Parametrization
{
    /// <summary>
    /// One concept of a risk matrix: where its value comes from (info service, data set and
    /// column), over which period, and how much it weighs in the result.
    /// </summary>
    public class Concept
    {
        /// <summary>
        /// Position of the concept in the matrix; the four kinds share one index space.
        /// </summary>
        public int Index { get; set; }

        public string Name { get; set; }

        public int Weight { get; set; }

        /// <summary>
        /// Risk level (1 to 5) used when the data gives none.
        /// </summary>
        public int DefaultRiskLevel { get; set; }

        public ConceptEvaluationMode Mode { get; set; }

        public string InfoServiceName { get; set; }

        public string DataSetName { get; set; }

        public string DataSetColumnName { get; set; }
    }
}
