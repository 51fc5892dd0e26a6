namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a form (no Id) or updates one; Nombre is unique per module and company.
    /// </summary>
    public class FormularioEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        public string Modulo { get; set; }

        public string Nombre { get; set; }

        public int RepositorioId { get; set; }
    }
}
