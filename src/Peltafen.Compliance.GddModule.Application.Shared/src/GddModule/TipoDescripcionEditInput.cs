namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a description type (no Id) or updates one; Titulo is unique per company.
    /// </summary>
    public class TipoDescripcionEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        public string Titulo { get; set; }
    }
}
