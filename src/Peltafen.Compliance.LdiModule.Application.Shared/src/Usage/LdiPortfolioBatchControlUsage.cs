namespace Peltafen.Compliance.LdiModule.Usage
{
    /// <summary>
    /// Counts for a batch control run. Each field holds a count of people or companies.
    /// </summary>
    public class LdiPortfolioBatchControlUsage
    {
        /// <summary>
        /// Número total de personas o empresas consultadas en la UdC.
        /// </summary>
        public int TotalPeople { get; set; }

        /// <summary>
        /// Número total de personas o empresas evaluadas en la UdC.
        /// </summary>
        public int TotalEvaluatedPeople { get; set; }

        /// <summary>
        /// Número total de personas o empresas omitidas en la UdC.
        /// </summary>
        public int TotalSkippedPeople { get; set; }
    }
}
