namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates an item (no Id) or updates one; Leyenda is unique within its description type.
    /// </summary>
    public class ItemDescripcionEditInput
    {
        public int? Id { get; set; }

        public int TipoDescripcionId { get; set; }

        public string Leyenda { get; set; }

        public string Abreviatura { get; set; }
    }
}
