namespace Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador
{
    /// <summary>
    /// Outcome of a court cases lookup; Message explains a failed one.
    /// </summary>
    public class EcuadorProcesosJudicialesPackSearchResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
