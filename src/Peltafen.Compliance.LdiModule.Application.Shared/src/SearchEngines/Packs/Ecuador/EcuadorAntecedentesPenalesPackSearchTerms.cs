namespace Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador
{
    /// <summary>
    /// Criminal record lookup in the Ecuador pack, by identification.
    /// </summary>
    public class EcuadorAntecedentesPenalesPackSearchTerms
    {
        public string Identificacion { get; set; }
    }
}
