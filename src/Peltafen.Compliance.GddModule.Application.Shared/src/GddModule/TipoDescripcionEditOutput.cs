namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// A description type for its edit screen.
    /// </summary>
    public class TipoDescripcionEditOutput
    {
        public TipoDescripcionEditInput TipoDescripcion { get; set; }
    }
}
