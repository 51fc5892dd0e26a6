namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a repository (no Id) or updates one; Descripcion is unique per company.
    /// </summary>
    public class RepositorioEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        public string Descripcion { get; set; }
    }
}
