namespace Peltafen.Compliance.LdiModule.SearchEngines.Packs.Ecuador
{
    /// <summary>
    /// Court cases lookup in the Ecuador pack, by identification.
    /// </summary>
    public class EcuadorProcesosJudicialesPackSearchTerms
    {
        public string Identificacion { get; set; }
    }
}
