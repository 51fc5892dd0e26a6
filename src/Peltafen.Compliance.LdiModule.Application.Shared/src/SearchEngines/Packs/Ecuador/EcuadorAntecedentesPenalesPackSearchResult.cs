namespace Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador
{
    /// <summary>
    /// Outcome of a criminal record lookup; Message explains a failed one.
    /// </summary>
    public class EcuadorAntecedentesPenalesPackSearchResult
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
