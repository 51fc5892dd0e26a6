/*
 * One Argentina DC pack result: identification, sex and status, plus Error and Codigo strings.
 */
namespace Peltafen.Compliance.LdiModule.Search
{
    public class PackArgentinaDCDto
    {
        public string Identificacion { get; set; }

        public string Sexo { get; set; }

        public string Situacion { get; set; }

        public string Error { get; set; }

        public string Codigo { get; set; }
    }
}
