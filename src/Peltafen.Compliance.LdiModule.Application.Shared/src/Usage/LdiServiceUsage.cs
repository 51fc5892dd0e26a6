/*
 * Usage counts, one int per operation: bulletin search, external change-date and source fetches
 * and searches, API and on-line evaluations, related-item and tax-information searches, each
 * country pack search, more-information lookups, corporate mesh browsing and portfolio batch
 * control.
 */
namespace Peltafen.Compliance.LdiModule.Usage
{
    public class LdiServiceUsage
    {
        /// <summary>
        /// Each counter defaults to zero, so an unused operation reads 0.
        /// </summary>
        public int BulletinsSearch { get; set; }

        public int ExternalFechaNovedadGetting { get; set; }

        public int ExternalSourcesGetting { get; set; }

        public int ExternalSourcesSearch { get; set; }

        public int EvaluationFromApi { get; set; }

        public int OnLineEvaluation { get; set; }

        public int SearchRelatedItems { get; set; }

        public int SearchInformacionFiscal { get; set; }
		
		public int SearchPackColombiaMuisca { get; set; }

		public int SearchPackColombiaRF { get; set; }

		public int SearchPackColombiaRUES { get; set; }

		public int SearchPackColombiaRUAF { get; set; }

		public int SearchPackColombiaRUCOM { get; set; }

		public int SearchPackColombiaAJ { get; set; }

		public int SearchPackColombiaCCR { get; set; }

		public int SearchPackColombiaBDME { get; set; }

		public int SearchPackColombiaDEF { get; set; }

		public int SearchPackEcuadorPROJUD { get; set; }

		public int SearchPackEcuadorANTPEN { get; set; }

		public int SearchPackEcuadorGAFI { get; set; }

		public int SearchPackArgentinaSO { get; set; }

		public int SearchPackArgentinaDC { get; set; }

        public int SearchMoreInformation { get; set; }

        public int BrowseCorporateMesh { get; set; }

        public int PortfolioBatchControl { get; set; }
    }
}
