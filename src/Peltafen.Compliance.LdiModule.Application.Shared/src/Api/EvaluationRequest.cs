namespace Peltafen.Compliance.LdiModule.Api
{
    /// <summary>
    /// Public API request to evaluate one person under a named configuration.
    /// </summary>
    public class EvaluationRequest
    {
        public string Identification { get; set; }

        public string Nombre { get; set; }

        public string Documento { get; set; }

        public string IdTributaria { get; set; }

        public string ConfigurationName { get; set; }

        // The members below are read by Evaluate (LdiApiApplicationService.EvaluateEndpoint).

        /// <summary>
        /// Tenancy name of the tenant the evaluation is made for.
        /// </summary>
        public string LdiTenant { get; set; }

        /// <summary>
        /// The caller's key, echoed back in the answer.
        /// </summary>
        public string AccessKey { get; set; }

        /// <summary>
        /// Set by the service when the session asks for the processing time; never bound from the body.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public System.Diagnostics.Stopwatch StopWatch { get; set; }

        public string EntityType { get; set; }

        public string SubscriptionLevel { get; set; }

        /// <summary>
        /// The persons to evaluate, each one stored as an evaluation of its own.
        /// </summary>
        public System.Collections.Generic.List<EvaluationEntity> Entities { get; set; }

        /// <summary>
        /// Applies the configuration's similarity factors to the search (off: every candidate the search finds).
        /// </summary>
        public bool ApplyScoringEngine { get; set; } = true;

        /// <summary>
        /// Normalizes the names and identifications before searching (off: searched as given, trimmed).
        /// </summary>
        public bool ApplyNormalizerEngine { get; set; } = true;

        public string LdiListStatus { get; set; }

        public string EvaluationName { get; set; }

        public string CountryOfOrigin { get; set; }

        public string VesselName { get; set; }

        public string PortOfShipment { get; set; }

        public string PortOfDischarge { get; set; }

        public System.DateTime? DepartureDate { get; set; }

        public System.DateTime? ArrivalDate { get; set; }
    }
}
