namespace Peltafen.Compliance.GddModule
{
    /// <summary>
    /// Creates a repository column (no Id) or updates one; Titulo is unique within its repository.
    /// </summary>
    public class RepositorioColumnaEditInput
    {
        public int? Id { get; set; }

        public int RepositorioId { get; set; }

        public string Titulo { get; set; }

        public int? TipoDescripcionId { get; set; }

        public DataType2 TipoDato { get; set; }

        public DataKind TipoInformacion { get; set; }

        public int? Precision { get; set; }

        public int? Escala { get; set; }

        public int? LongitudCaracter { get; set; }
    }
}
