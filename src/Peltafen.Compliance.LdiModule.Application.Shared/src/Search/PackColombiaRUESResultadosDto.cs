/*
 * One Colombia RUES record: identification, name, Sigla, registration category, municipality and
 * EstadoRM, all kept as strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackColombiaRUESResultadosDto
    {
        public string Identificacion { get; set; }

        public string Denominacion { get; set; }

        public string Sigla { get; set; }

        public string Categoria_Matricula { get; set; }

        public string Municipio { get; set; }

        public string EstadoRM { get; set; }
    }
}
