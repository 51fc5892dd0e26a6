namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates an API call (no Id) or updates one; Nombre is unique per company.
    /// </summary>
    public class ApiEditInput
    {
        public int? Id { get; set; }

        public int EmpresaId { get; set; }

        public string Nombre { get; set; }

        public string Descripcion { get; set; }

        public string LlamadaApi { get; set; }
    }
}
